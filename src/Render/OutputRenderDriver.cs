/*
 * Drives progressive rendering of the output view on the thread that owns this object. Initialize
 * writes the render options, creates the renderer and subscribes to its frames. A pause counter
 * starts at one, so nothing renders until the first Unpause. Each DoRender starts one render into
 * the shared target, and each ready frame is copied and reported. The driver then either raises
 * ImageComplete when the stopping rule in the settings is met or queues the next DoRender. Render
 * time accumulates only while unpaused, and Shutdown disposes the renderer.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.Base.General;
using Daldarix.Common.Base.Renderer;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Interfaces.Offline;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Common.Interfaces.Raytrace.Data;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;

namespace Daldarix.Raytrace.Drawing.Viewer.Render
{
   public class OutputRenderDriver : DispatcherObject, IOutputRenderDriver
   {
      private static readonly ILog log = LogManager.GetLogger();

      private readonly IOutputSettings _outputSettings;
      private readonly IRendererApiProvider _rendererApiProvider;
      /// <summary>
      /// Shared with the render-target owner: DoRender renders into its Target, and
      /// HandleFrameReady asks it to copy each successful frame.
      /// </summary>
      private readonly OutputRenderTargets _outputRenderTargets;
      private readonly IRenderViewManager _renderViewManager;
      /// <summary>
      /// Set by Initialize and cleared by Shutdown; DoRender and GetRenderedFrameCount dereference
      /// it, so they need Initialize to have run.
      /// </summary>
      private IRenderer renderer;
      /// <summary>
      /// Counts outstanding Pause calls, and rendering runs only at zero. Example: starting at 1, a
      /// Pause makes 2; one Unpause leaves 1 (still paused), and a second reaches 0 and calls
      /// Start.
      /// </summary>
      private int pauseCount = 1;

      public event EventHandler IsPausedChanged;
      public event EventHandler<FrameReadyEventArgs> FrameRendered;
      /// <summary>
      /// Lets HandleFrameReady be queued with its argument through Dispatcher.BeginInvoke.
      /// </summary>
      public delegate void FrameReadyDelegate(FrameReadyEventArgs eventArgs);

      private void InvokeFrameRendered(FrameReadyEventArgs e)
      {
         // Guard repeated across the class: VerifyAccess throws InvalidOperationException when
         // called from a thread other than the one owning this object's dispatcher, so handlers
         // run on that thread.
         if (Dispatcher != null)
            VerifyAccess();

         FrameRendered?.Invoke(this, e);
      }

      public event EventHandler ImageComplete;

      private void InvokeImageComplete(EventArgs e)
      {
         if (Dispatcher != null)
            VerifyAccess();

         ImageComplete?.Invoke(this, e);
      }

      /// <summary>
      /// Sum of all completed unpaused intervals; startRenderTime marks the beginning of the
      /// current interval while timePaused is false.
      /// </summary>
      TimeSpan alreadyConsumedRenderTime;
      DateTime startRenderTime;
      // Starts paused like pauseCount, so no time counts before the first Unpause.
      bool timePaused = true;

      public OutputRenderDriver(IOutputSettings outputSettings, IRendererApiProvider rendererApiProvider, OutputRenderTargets outputRenderTargets, IRenderViewManager renderViewManager)
      {
         _outputSettings = outputSettings;
         _renderViewManager = renderViewManager;
         _outputRenderTargets = outputRenderTargets;
         _rendererApiProvider = rendererApiProvider;
      }

      /// <summary>
      /// Writes the options before creating the renderer for the view manager's scene, then resets
      /// the accumulated render time.
      /// </summary>
      public void Initialize()
      {
         if (Dispatcher != null)
            VerifyAccess();

         WriteOptionsForRendering();
         renderer = RendererApi.CreateRenderer(_renderViewManager.SceneName, "iray", true);
         renderer.FrameReady += renderer_FrameReady;
         alreadyConsumedRenderTime = TimeSpan.Zero;
      }

      public void Shutdown()
      {
         if (Dispatcher != null)
            VerifyAccess();

         renderer.Dispose();
         renderer = null;
      }

      /// <summary>
      /// Only the step from 0 stops rendering. Cease runs before the increment because it requires
      /// a count of zero; nested calls only increment.
      /// </summary>
      public void Pause()
      {
         if (Dispatcher != null)
            VerifyAccess();

         if (pauseCount == 0)
         {
            Cease();
            ++pauseCount;
            IsPausedChanged?.Invoke(this, EventArgs.Empty);
         }

         else
         {
            ++pauseCount;
         }
      }

      /// <summary>
      /// An Unpause without a matching Pause throws, and rendering restarts only when the last
      /// outstanding pause is released.
      /// </summary>
      public void Unpause()
      {
         if (Dispatcher != null)
            VerifyAccess();

         if (pauseCount == 0)
            throw new Exception("pauseCount is already 0");

         --pauseCount;
         if (pauseCount == 0)
            Start();
      }

      public bool IsPaused
      {
         get
         {
            if (Dispatcher != null)
               VerifyAccess();

            return pauseCount > 0;
         }
      }

      /// <summary>
      /// DoRender is queued rather than called, so it runs from the dispatcher queue after the
      /// current call returns.
      /// </summary>
      void Start()
      {
         if (Dispatcher != null)
            VerifyAccess();

         if (pauseCount != 0)
            throw new Exception();

         IsPausedChanged?.Invoke(this, EventArgs.Empty);

         ResumeTime();
         Dispatcher.BeginInvoke(new VoidDelegate(DoRender));
      }

      /// <summary>
      /// If the renderer API is not initialized, this returns before stopping the clock or
      /// cancelling.
      /// </summary>
      void Cease()
      {
         if (Dispatcher != null)
            VerifyAccess();

         if (pauseCount != 0)
            throw new Exception();

         if (!_rendererApiProvider.IsInitialized)
            return;

         CeaseTime();
         renderer?.Cancel(true);
      }

      void ResumeTime()
      {
         if (Dispatcher != null)
            VerifyAccess();

         startRenderTime = DateTime.Now;
         timePaused = false;
      }

      /// <summary>
      /// Example: 20 s already consumed plus a 5 s interval since ResumeTime gives 25 s.
      /// </summary>
      void CeaseTime()
      {
         if (Dispatcher != null)
            VerifyAccess();

         alreadyConsumedRenderTime += DateTime.Now - startRenderTime;
         timePaused = true;
      }

      /// <summary>
      /// The renderer may raise FrameReady on another thread, so the frame is handled directly only
      /// on the owning thread and otherwise marshalled to it.
      /// </summary>
      void renderer_FrameReady(object sender, FrameReadyEventArgs e)
      {
         if (CheckAccess())
            HandleFrameReady(e);
         else
            // ReSharper disable once PossibleNullReferenceException
            Dispatcher.BeginInvoke(new FrameReadyDelegate(HandleFrameReady), e);
      }

      /// <summary>
      /// Frames arriving while paused are dropped. The copy happens only for successful frames, but
      /// FrameRendered is raised for every handled frame. An unchanged image completes in any mode.
      /// Otherwise Iteration compares frame counts, and the final branch compares time for any mode
      /// besides Error and Iteration. A frame that neither completes nor is successful queues no
      /// further render, ending the loop.
      /// </summary>
      void HandleFrameReady(FrameReadyEventArgs e)
      {
         if (Dispatcher != null)
            VerifyAccess();

         if (IsPaused)
            return;

         // necessary because of a rare race condition - sometimes Iray calls the frame ready callback, but after the renderer is stopped.
         Thread.Sleep(1);

         if (e.IsSuccessful)
            _outputRenderTargets.CopyFrame();

         InvokeFrameRendered(new FrameReadyEventArgs(e.Result));

         if (e.ImageUnchanged)
            InvokeImageComplete(EventArgs.Empty);

         else if (_outputSettings.RefineUntil == RefineUntils.Error)
         {
            if (e.ImageUnchanged)
            {
               InvokeImageComplete(EventArgs.Empty);
               return;
            }
         }

         else if (_outputSettings.RefineUntil == RefineUntils.Iteration)
         {
            // Example: with FrameCount 100, iteration 99 continues and iteration 100 completes.
            if (GetRenderedFrameCount() >= _outputSettings.FrameCount)
            {
               InvokeImageComplete(EventArgs.Empty);
               return;
            }
         }

         else
         {
            // Strictly greater: a render time exactly equal to TimeSpan still queues another
            // frame.
            if (GetRenderedTime() > _outputSettings.TimeSpan)
            {
               InvokeImageComplete(EventArgs.Empty);
               return;
            }
         }

         // Queuing the next render here is what keeps progressive refinement going, one render per
         // frame.
         if (e.IsSuccessful && !e.ImageUnchanged)
            Dispatcher.BeginInvoke(new VoidDelegate(DoRender));
      }

      /// <summary>
      /// Example: 25 s stored and 5 s into the current interval returns 30 s; while paused it
      /// returns just the 25 s.
      /// </summary>
      TimeSpan GetRenderedTime()
      {
         if (Dispatcher != null)
            VerifyAccess();

         if (timePaused)
            return alreadyConsumedRenderTime;
         return DateTime.Now - startRenderTime + alreadyConsumedRenderTime;
      }

      /// <summary>
      /// Pause is rechecked because this call may have been queued before a Pause. A missing target
      /// (not initialized or shut down) also skips the render.
      /// </summary>
      void DoRender()
      {
         if (Dispatcher != null)
            VerifyAccess();

         if (IsPaused)
            return;

         if (_outputRenderTargets.Target == null)
            return;

         renderer.BeginRender(_outputRenderTargets.Target, false);
      }

      /// <summary>
      /// In every mode except Error the progressive error threshold is set to 0. In Error mode the
      /// threshold is QualityConstraint. The options named by the view manager are changed inside a
      /// transaction that the using block disposes.
      /// </summary>
      void WriteOptionsForRendering()
      {
         if (Dispatcher != null)
            VerifyAccess();

         var options = new Options();
         options.AssignAttribute("iray_frames_per_progression_step", 10);

         if (_outputSettings.RefineUntil != RefineUntils.Error)
            options.AssignAttribute("iray_progressive_error_threshold", 0.0f);
         else
            options.AssignAttribute("iray_progressive_error_threshold", _outputSettings.QualityConstraint);

         options.AssignAttribute("iray_post_filter", true);

         using (var transaction = RendererApi.CreateTransaction())
            transaction.ModifyOptions(_renderViewManager.OptionsName, options);
      }

      /// <summary>
      /// Lets the quality threshold change after Initialize; in any mode other than Error it does
      /// nothing.
      /// </summary>
      public void UpdateIrayErrorThreshhold()
      {
         if (Dispatcher != null)
            VerifyAccess();

         if (_outputSettings.RefineUntil != RefineUntils.Error)
            return;

         var options = new Options();

         options.AssignAttribute("iray_progressive_error_threshold", _outputSettings.QualityConstraint);

         using (var transaction = RendererApi.CreateTransaction())
            transaction.ModifyOptions(_renderViewManager.OptionsName, options);
      }

      /// <summary>
      /// Has no thread guard and reads the live iteration count from the renderer.
      /// </summary>
      public int GetRenderedFrameCount()
      {
         return renderer.Iterations;
      }

      /// <summary>
      /// Returns a fraction, not a percentage: 30 s of a 60 s TimeSpan gives 0.5, and 40 of 100
      /// frames gives 0.4. The time case can exceed 1, and Error mode throws.
      /// </summary>
      public double EstimateCompletionPercentage()
      {
         if (Dispatcher != null)
            VerifyAccess();

         if (_outputSettings.RefineUntil == RefineUntils.Time)
         {
            var rendererTime = GetRenderedTime();
            return rendererTime.TotalMilliseconds / _outputSettings.TimeSpan.TotalMilliseconds;
         }

         if (_outputSettings.RefineUntil == RefineUntils.Iteration)
         {
            var rendererIterations = GetRenderedFrameCount();
            return rendererIterations / (float)_outputSettings.FrameCount;
         }
         throw new NotImplementedException();
      }

      public IRendererApi RendererApi
      {
         get
         {
            if (Dispatcher != null)
               VerifyAccess();
            // Read from the provider on every access, not cached.
            return _rendererApiProvider.RendererApi;
         }
      }

      public TimeSpan GetElapsedRenderingTime()
      {
         return GetRenderedTime();
      }
   }
}
