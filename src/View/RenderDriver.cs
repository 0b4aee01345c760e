/*
 * Drives a viewport renderer from a WPF dispatcher thread. Document, viewport and batch changes
 * all funnel into DataChanged, which cancels the current pass, restarts statistics and, depending
 * on the display method, queues a render at once or after a short debounce timer. QueueRender
 * posts DoRender, which runs pending batch work, picks a preview downscale, creates the renderer
 * and any cluster connection on demand, and starts a pass. The renderer reports back through
 * RendererOnFrameReady, which marshals to HandleFrameReady to publish the frame and decide whether
 * to queue the next pass. A state field, a pause counter and an inline-rendering flag gate most of
 * these steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Threading;
using Daldarix.Common.Base;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.Base.Exceptions;
using Daldarix.Common.Base.General;
using Daldarix.Common.Base.Maths;
using Daldarix.Common.Base.Renderer;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Interfaces.Iray;
using Daldarix.Common.Interfaces.Progress;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Common.Interfaces.Raytrace.Drawing;
using Daldarix.Common.Interfaces.Raytrace.Data;
using Daldarix.Common.Interfaces.System;
using Daldarix.LocalizationResources;
using Daldarix.LocalizationResources.RenderingResources;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Daldarix.Raytrace.RendererApi.Mapper.Mappers;
using Daldarix.Raytrace.RendererApi.Mapper.Render;
using Daldarix.UDrive.Drawing.Interfaces;

namespace Daldarix.Raytrace.Drawing.Viewer.View
{
    /// <summary>
    /// Derives from DispatcherObject, so VerifyAccess and CheckAccess tie it to the thread that
    /// created it. Most members must run on that thread, and work arriving from other threads is
    /// posted through Dispatcher.
    /// </summary>
    public class RenderDriver : System.Windows.Threading.DispatcherObject, Daldarix.Common.Interfaces.Raytrace.Drawing.IRenderDriver
    {
        /// <summary>
        /// Matches HandleFrameReady, so that method can be passed to Dispatcher.BeginInvoke with
        /// the event arguments as its single parameter.
        /// </summary>
        public delegate void FrameReadyDelegate(Daldarix.Common.Base.Renderer.FrameReadyEventArgs eventArgs);

        private static readonly Daldarix.Common.Base.Diagnostics.ILog log = LogManager.GetLogger();

        private readonly Daldarix.Raytrace.RendererApi.Mapper.Interfaces.IRendererApiProvider rendererApiProvider;

        private readonly Daldarix.Raytrace.Drawing.Viewer.Interfaces.IRenderTargets renderTargets;

        private readonly Daldarix.UDrive.Drawing.Interfaces.IFrameQueueing frameQueueing;

        private readonly Daldarix.Raytrace.RendererApi.Mapper.Interfaces.IStatistics _stats;

        private readonly Daldarix.Raytrace.Drawing.Viewer.Interfaces.IRenderViewManager viewManager;

        private readonly Daldarix.Raytrace.RendererApi.Mapper.Interfaces.IDelayedBatchOperator delayedBatchOperator;

        private readonly Daldarix.Raytrace.Drawing.Viewer.Interfaces.IViewportTransactor viewportTransactor;

        private readonly Daldarix.Raytrace.RendererApi.Mapper.Mappers.IDocumentTransactor documentTransactor;

        private readonly Daldarix.Common.Interfaces.System.IUserSettings userSettings;

        private readonly Daldarix.Common.Interfaces.Progress.IProgressManager progressManager;

        /// <summary>
        /// Progress job and its single task, shown while a cluster upload runs. The first
        /// non-complete upload state creates both together, and DisposeBoostUploadProgress clears
        /// both together.
        /// </summary>
        private Daldarix.Common.Interfaces.Progress.IProgressState boostUploadProgressState;

        private Daldarix.Common.Interfaces.Progress.ProgressTask boostUploadProgressMasterTask;

        /// <summary>
        /// While set, QueueRender and DoRender do nothing and DataChanged does not cancel the
        /// renderer. It is set and cleared only by the inline entry points.
        /// </summary>
        private bool _isInlineRendering;

        /// <summary>
        /// Backing field read through CurrentState, whose getter can rewrite it from the renderer's
        /// live state.
        /// </summary>
        private RenderingState _currentState;

        /// <summary>
        /// Debounce delay for Wait display mode: a render begins only after this many milliseconds
        /// pass with no further data change.
        /// </summary>
        private const int WaitModeDelayTimerMilliseconds = 200;

        /// <summary>
        /// Nesting counter behind SuppressWaitModeTrigger. DataChanged ignores changes while it is
        /// above zero.
        /// </summary>
        private int suppressCount;

        private bool _previewMode;

        private DateTime previewModeResizedAt = DateTime.Now;

        /// <summary>
        /// Preview ends at the first DoRender that comes more than this long after the last data
        /// change, and that render runs at full resolution.
        /// </summary>
        private TimeSpan previewModeTimeOut = TimeSpan.FromSeconds(0.1);

        private bool _previewModeFirstFrame = true;

        /// <summary>
        /// Downscale factor used while previewing. DoRender adapts it to the measured frame time
        /// and clamps it to 2..6, and it keeps its value across preview sessions.
        /// </summary>
        private int lastPreviewModePixelScale = 2;

        /// <summary>
        /// User-set part of AllowPreviewMode; the getter also requires suitable user settings.
        /// </summary>
        private bool _previewModeAllowed = true;

        /// <summary>
        /// Set when cluster video options must be re-sent. UpdateRenderOptions consumes it, but
        /// only once a renderer exists.
        /// </summary>
        private bool renderOptionsChanged;

        private DispatcherTimer waitModeCancelTimer;

        private int renderCallsSinceLastDataChange;

        /// <summary>
        /// Makes the next DoRender reapply view options and pass true to BeginRender. It is cleared
        /// right after that call.
        /// </summary>
        private bool _invalidateNextFrame;

        /// <summary>
        /// Starts at 1, so IsPaused holds until Initialize sets it. Pause and Unpause nest, and
        /// rendering resumes only when the count returns to 0.
        /// </summary>
        private int pauseCount = 1;

        private DateTime lastDataChangedAt = DateTime.Now;

        private DateTime lastRenderStarted = DateTime.Now;

        /// <summary>
        /// Wall time from BeginRender to the frame copy in RendererOnFrameReady. It drives the
        /// preview downscale choice.
        /// </summary>
        private TimeSpan lastFrameDuration = TimeSpan.Zero;

        /// <summary>
        /// Starts true, so the first render in Cluster mode connects.
        /// InitializeClusterFromUserSettings clears it only after the API-support check passes.
        /// </summary>
        private bool clusterSettingsChanged = true;

        private Daldarix.Common.Interfaces.Iray.ICluster _cluster;

        public Daldarix.Common.Interfaces.Raytrace.IRenderer Renderer { get; private set; }

        public RenderingState CurrentState
        {
            // The stored state is refreshed on every read. While the renderer reports IsRendering
            // and the state is not NotReady, it becomes Rendering. A stored Rendering whose
            // renderer has stopped becomes PostRender, and stays so until HandleFrameReady, Cease
            // or DestroyRenderer sets Idle. QueueRender acts only from Idle, so PostRender blocks
            // queueing.
            get
            {
                if (_currentState != RenderingState.NotReady && Renderer != null && Renderer.IsRendering)
                {
                    _currentState = RenderingState.Rendering;
                }
                else if (_currentState == RenderingState.Rendering)
                {
                    _currentState = RenderingState.PostRender;
                }
                return _currentState;
            }
            private set
            {
                _currentState = value;
            }
        }

        /// <summary>
        /// Becomes false when Shutdown sets NotReady, and Initialize sets Idle. Late callbacks
        /// check it to drop work after shutdown.
        /// </summary>
        public bool IsInitialized => CurrentState != RenderingState.NotReady;

        private IRendererApi RendererApi
        {
            get
            {
                // Throws when called off the dispatcher thread, so the renderer API is reached
                // through this property only from the owning thread.
                VerifyAccess();
                return rendererApiProvider.RendererApi;
            }
        }

        private bool SuppressWaitModeTrigger
        {
            get
            {
                return suppressCount > 0;
            }
            set
            {
                // Each true adds one and each false removes one, so suppression nests. Every true
                // needs a matching false, or changes stay ignored.
                suppressCount += (value ? 1 : (-1));
            }
        }

        public bool PreviewMode
        {
            get
            {
                return _previewMode;
            }
            set
            {
                // Preview can only turn on while AllowPreviewMode holds; assigning true otherwise
                // leaves it false.
                _previewMode = value && AllowPreviewMode;
            }
        }

        public bool AllowPreviewMode
        {
            get
            {
                // Preview needs all of these: the user flag, visual-feedback acceleration, a
                // renderer selection other than Cluster or Denoiser, progressive display, and an
                // accumulating render layer.
                if (_previewModeAllowed && userSettings.InteractivityAccelerationMode == Daldarix.Common.Interfaces.Framework.InteractivityAccelerationModes.VisualFeedBackAcceleration && userSettings.RendererSelection != Daldarix.Common.Interfaces.System.RenderingMethodEnum.Cluster && userSettings.RendererSelection != Daldarix.Common.Interfaces.System.RenderingMethodEnum.Denoiser && userSettings.DisplayMethod == Daldarix.Common.Interfaces.System.DisplayMethodEnum.Progressive)
                {
                    return IsAccumulatingRenderLayer(userSettings.RenderLayer);
                }
                return false;
            }
            set
            {
                _previewModeAllowed = value;
                // Rechecks the full condition after storing the flag. Turning the flag off, or
                // setting it while settings rule preview out, therefore also ends a running
                // preview.
                if (!AllowPreviewMode)
                {
                    PreviewMode = false;
                }
            }
        }

        public event System.EventHandler IsPausedChanged;

        public event System.EventHandler<Daldarix.Common.Base.Renderer.FrameReadyEventArgs> FrameRendered;

        public event System.EventHandler<Daldarix.Common.Base.Renderer.ClusterStatusEventArgs> ClusterStatusChanged;

        public RenderDriver(Daldarix.Raytrace.RendererApi.Mapper.Interfaces.IRendererApiProvider rendererApiProvider, Daldarix.Raytrace.Drawing.Viewer.Interfaces.IRenderTargets renderTargets, Daldarix.UDrive.Drawing.Interfaces.IFrameQueueing frameQueueing, Daldarix.Raytrace.RendererApi.Mapper.Interfaces.IStatistics stats, Daldarix.Raytrace.Drawing.Viewer.Interfaces.IRenderViewManager viewManager, Daldarix.Raytrace.RendererApi.Mapper.Interfaces.IDelayedBatchOperator delayedBatchOperator, Daldarix.Raytrace.Drawing.Viewer.Interfaces.IViewportTransactor viewportTransactor, Daldarix.Raytrace.RendererApi.Mapper.Mappers.IDocumentTransactor documentTransactor, Daldarix.Common.Interfaces.System.IUserSettings userSettings, Daldarix.Common.Interfaces.Progress.IProgressManager progressManager)
        {
            this.rendererApiProvider = rendererApiProvider;
            this.userSettings = userSettings;
            this.progressManager = progressManager;
            this.viewportTransactor = viewportTransactor;
            this.delayedBatchOperator = delayedBatchOperator;
            this.viewManager = viewManager;
            _stats = stats;
            this.frameQueueing = frameQueueing;
            this.renderTargets = renderTargets;
            this.documentTransactor = documentTransactor;
        }

        /// <summary>
        /// Lists the layers that build up over iterations. Any other layer counts as
        /// non-accumulating, which disables preview and changes how RendererIterations reports
        /// zero.
        /// </summary>
        public static bool IsAccumulatingRenderLayer(Daldarix.Common.Interfaces.Framework.RenderLayers renderLayer)
        {
            switch (renderLayer)
            {
                case RenderLayers.Beauty:
                case RenderLayers.Diffuse:
                case RenderLayers.Glossy:
                case RenderLayers.Specular:
                case RenderLayers.Transmission:
                case RenderLayers.Emission:
                case RenderLayers.AmbientOcclusion:
                case RenderLayers.Irradiance:
                case RenderLayers.Shadow:
                    return true;
                default:
                    return false;
            }
        }

        private int RendererIterations()
        {
            if (Renderer == null)
            {
                return 0;
            }
            int iterations = Renderer.Iterations;
            if (iterations != 0)
            {
                return iterations;
            }
            // With Interactive selection and a non-accumulating layer, a reported count of 0 is
            // returned as 1. FrameAvailable then holds, so IsPausedAndFrameAvailable can stop
            // further renders while paused.
            if (userSettings.RendererSelection == RenderingMethodEnum.Interactive && !IsAccumulatingRenderLayer(userSettings.RenderLayer))
            {
                iterations++;
            }
            return iterations;
        }

        /// <summary>
        /// Reacts to user setting changes by property name, but only once the driver is initialized
        /// and has a renderer. Most branches push option changes through a non-broadcast viewport
        /// transaction and then queue a render.
        /// </summary>
        private void HandleUserSettingsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!IsInitialized || Renderer == null)
            {
                return;
            }
            if (e.PropertyName == "RendererSelection")
            {
                // With RenderEngine.ProRender, the new selection is sent as an attribute on the
                // options object. For other engines the renderer is destroyed, so the next
                // DoRender creates one of the new kind, and the sample limit is re-sent.
                if (userSettings.RenderEngine == RenderEngine.ProRender)
                {
                    AttributeSet attributes = new AttributeSet();
                    attributes.AssignAttribute<string>("rpr_rendering_system", userSettings.RendererSelection.ToString());
                    using (ITransactionApi transaction = viewportTransactor.PushNonBroadcastTransaction())
                    {
                        transaction.ModifyAttributes(viewManager.OptionsName, attributes);
                    }
                }
                else
                {
                    DestroyRenderer();
                    UpdateSampleCount();
                }
            }
            else if (e.PropertyName == "IRTInteractiveMode")
            {
                // Cancels the running pass and invalidates, so the next render reapplies view
                // options in the new mode. RenderEngine.ProRender also gets the matching
                // quality-mode attribute.
                Renderer.Cancel(true);
                Invalidate();
                if (userSettings.RenderEngine == RenderEngine.ProRender)
                {
                    AttributeSet attributes = new AttributeSet();
                    IrtRenderingModeEnum qualityMode = userSettings.IRTInteractiveMode ? IrtRenderingModeEnum.Fast : IrtRenderingModeEnum.Beauty;
                    attributes.AssignAttribute<string>("rpr_quality_mode", qualityMode.ToString());
                    using (ITransactionApi transaction = viewportTransactor.PushNonBroadcastTransaction())
                    {
                        transaction.ModifyAttributes(viewManager.OptionsName, attributes);
                    }
                }
            }
            else if (e.PropertyName.StartsWith("Cluster"))
            {
                // Any setting whose name starts with Cluster marks both the connection and the
                // video options stale. ValidateRenderer reconnects on the next render in Cluster
                // mode.
                clusterSettingsChanged = true;
                renderOptionsChanged = true;
            }
            else if (e.PropertyName == "DenoiserEnabled")
            {
                Options options = new Options();
                options.AssignAttribute<bool>("post_denoiser_enabled", userSettings.DenoiserEnabled);
                using (ITransactionApi transaction = viewportTransactor.PushNonBroadcastTransaction())
                {
                    transaction.ModifyOptions(viewManager.OptionsName, options);
                }
                QueueRender();
            }
            else if (e.PropertyName == "DenoiserInitialized" || (e.PropertyName == "DenoiserPassCount" && userSettings.DenoiserInitialized))
            {
                Options options = new Options();
                InitDenoiser(options);
                using (ITransactionApi transaction = viewportTransactor.PushNonBroadcastTransaction())
                {
                    transaction.ModifyOptions(viewManager.OptionsName, options);
                }
                QueueRender();
            }
            else if (e.PropertyName == "IRTSampleCount" || e.PropertyName == "IraySampleCount")
            {
                UpdateSampleCount();
                QueueRender();
            }
            else if (e.PropertyName == "RenderLayer")
            {
                UpdateRenderLayer();
                QueueRender();
            }
        }

        private void RenderOptionsChanged()
        {
            renderOptionsChanged = true;
        }

        /// <summary>
        /// Does its work at most once per RenderOptionsChanged call. Video options go only to an
        /// active cluster connection in Cluster mode, but statistics restart either way.
        /// </summary>
        private void UpdateRenderOptions()
        {
            if (Renderer == null || !renderOptionsChanged)
            {
                return;
            }
            renderOptionsChanged = false;
            if (userSettings.RendererSelection == RenderingMethodEnum.Cluster && _cluster != null && _cluster.Status == ClusterStatus.Active)
            {
                Renderer.SetOption("video_mode", userSettings.ClusterTransmissionMode.ToString().ToLower());
                Renderer.SetOption("video_bitrate", userSettings.ClusterBitrate);
                Renderer.SetOption("video_framerate", userSettings.ClusterFrameRate);
                // Max lag is latency times frame rate, cast to int. For example, a latency of 0.5
                // at 30 frames gives 15.
                Renderer.SetOption("video_maxlag", (int)(userSettings.ClusterLatency * userSettings.ClusterFrameRate));
                Renderer.SetOption("video_format", userSettings.ClusterTransmissionFormat.ToString().ToLower());
            }
            _stats.Restart();
        }

        /// <summary>
        /// Sets the progressive sample limit from the view manager, with a fixed time limit.
        /// HandleFrameReady stops passes against the same GetSampleCount value.
        /// </summary>
        private void UpdateSampleCount()
        {
            Options options = new Options();
            options.AssignAttribute<int>("progressive_rendering_max_samples", viewManager.GetSampleCount());
            options.AssignAttribute<int>("progressive_rendering_max_time", 100000);
            using (ITransactionApi transaction = viewportTransactor.PushNonBroadcastTransaction())
            {
                transaction.ModifyOptions(viewManager.OptionsName, options);
            }
        }

        private void UpdateRenderLayer()
        {
            // Irradiance and AmbientOcclusion fall back to Beauty under Cluster or Photoreal
            // selection. Renders are cancelled before the canvas is switched, and nothing happens
            // when the canvas already matches.
            RenderLayers layer = IsRenderLayerSupported(userSettings.RendererSelection, userSettings.RenderLayer) ? userSettings.RenderLayer : RenderLayers.Beauty;
            if (renderTargets.NormalModeTarget.ActiveCanvas != layer)
            {
                rendererApiProvider.RendererApi?.CancelAllRenders(true);
                renderTargets.NormalModeTarget.ActiveCanvas = layer;
            }
        }

        /// <summary>
        /// False only when the selection is Cluster or Photoreal and the layer is Irradiance or
        /// AmbientOcclusion.
        /// </summary>
        private bool IsRenderLayerSupported(Daldarix.Common.Interfaces.System.RenderingMethodEnum rs, Daldarix.Common.Interfaces.Framework.RenderLayers rl)
        {
            return (rs != RenderingMethodEnum.Cluster && rs != RenderingMethodEnum.Photoreal) || (rl != RenderLayers.Irradiance && rl != RenderLayers.AmbientOcclusion);
        }

        /// <summary>
        /// Builds the fast or beauty option set from the interactive-mode setting, adds denoiser
        /// options, and writes them to the view's options object. Does nothing after shutdown or
        /// while no options name is set. Called on renderer creation and for invalidated frames.
        /// </summary>
        private void SetViewOptions()
        {
            if (!IsInitialized || string.IsNullOrEmpty(viewManager.OptionsName))
            {
                return;
            }
            Options options = new Options();
            if (userSettings.IRTInteractiveMode)
            {
                RenderingSettingsCommon.SetIrtFastModeOptions(options, userSettings);
            }
            else
            {
                RenderingSettingsCommon.SetIrtBeautyModeOptions(options, userSettings);
            }
            InitDenoiser(options);
            // Queueing comes before the transaction. QueueRender acts only from Idle, so when
            // DoRender, which has already left Idle, calls this, the queue request does nothing.
            QueueRender();
            using (ITransactionApi transaction = viewportTransactor.PushNonBroadcastTransaction())
            {
                transaction.ModifyOptions(viewManager.OptionsName, options);
            }
        }

        /// <summary>
        /// Enters inline rendering. The flag blocks the driver's own render queue, the renderer is
        /// destroyed unless the engine is RenderEngine.ProRender, and options come from the given
        /// mode and denoiser flag rather than from user settings.
        /// </summary>
        public void SetRenderConditionsForInline(bool irtInteractiveMode, bool enableDenoiser)
        {
            _isInlineRendering = true;
            if (userSettings.RenderEngine != RenderEngine.ProRender)
            {
                DestroyRenderer();
            }
            SetViewOptionsForInline(irtInteractiveMode, enableDenoiser);
        }

        /// <summary>
        /// Leaves inline rendering: restores the user sample limit, marks the next frame for
        /// invalidation, cancels any pass and returns to Idle. The flag is cleared last, so the
        /// DataChanged run inside Invalidate still sees inline mode and queues nothing.
        /// </summary>
        public void RevertRenderConditionsForInline()
        {
            UpdateSampleCount();
            Invalidate();
            Cease();
            _isInlineRendering = false;
        }

        /// <summary>
        /// Works like SetViewOptions, but with a caller-given mode and denoiser flag, and without
        /// queueing a render.
        /// </summary>
        private void SetViewOptionsForInline(bool irtInteractiveMode, bool enableDenoiser)
        {
            if (!IsInitialized || string.IsNullOrEmpty(viewManager.OptionsName))
            {
                return;
            }
            Options options = new Options();
            if (irtInteractiveMode)
            {
                RenderingSettingsCommon.SetIrtFastModeOptions(options, userSettings);
            }
            else
            {
                RenderingSettingsCommon.SetIrtBeautyModeOptions(options, userSettings);
            }
            InitDenoiser(options, enableDenoiser);
            using (ITransactionApi transaction = viewportTransactor.PushNonBroadcastTransaction())
            {
                transaction.ModifyOptions(viewManager.OptionsName, options);
            }
        }

        /// <summary>
        /// Availability is always written; enabled state and start iteration only when the denoiser
        /// is initialized. Enabled holds when requested or set by the user, except with
        /// RenderEngine.ProRender, Interactive selection and interactive mode, where it is forced
        /// off.
        /// </summary>
        private void InitDenoiser(Daldarix.Common.Interfaces.Raytrace.Data.Options options, bool enableDenoiser = false)
        {
            options.AssignAttribute<bool>("post_denoiser_available", userSettings.DenoiserInitialized);
            if (userSettings.DenoiserInitialized)
            {
                bool interactiveProRender = userSettings.RenderEngine == RenderEngine.ProRender && userSettings.RendererSelection == RenderingMethodEnum.Interactive && userSettings.IRTInteractiveMode;
                options.AssignAttribute<bool>("post_denoiser_enabled", (enableDenoiser || userSettings.DenoiserEnabled) && !interactiveProRender);
                options.AssignAttribute<int>("post_denoiser_start_iteration", userSettings.DenoiserPassCount);
            }
        }

        /// <summary>
        /// A newly queued batch invocation counts as a data change, so pending scene work restarts
        /// rendering.
        /// </summary>
        private void delayedBatchOperator_InvocationAdded(object sender, System.EventArgs e)
        {
            DataChanged();
        }

        /// <summary>
        /// FrameRendered is raised only on the dispatcher thread; VerifyAccess throws otherwise.
        /// </summary>
        private void InvokeFrameRendered(Daldarix.Common.Base.Renderer.FrameReadyEventArgs e)
        {
            VerifyAccess();
            FrameRendered?.Invoke(this, e);
        }

        /// <summary>
        /// Subscribes to the three change sources and to user settings, moves the state to Idle,
        /// and sets the pause counter to 0 or 1. Starting unpaused raises IsPausedChanged and
        /// queues the first render.
        /// </summary>
        public void Initialize(bool startPaused)
        {
            if (Dispatcher != null)
                VerifyAccess();
            delayedBatchOperator.InvocationAdded += delayedBatchOperator_InvocationAdded;
            ((ITransactor)documentTransactor).TransactionComplete += documentTransactor_TransactionComplete;
            viewportTransactor.TransactionComplete += viewportTransactor_TransactionComplete;
            userSettings.PropertyChanged += HandleUserSettingsPropertyChanged;
            CurrentState = RenderingState.Idle;
            pauseCount = startPaused ? 1 : 0;
            if (!startPaused)
            {
                Start();
            }
        }

        /// <summary>
        /// Tears down in a fixed order. First the renderer goes, then the cluster connection with
        /// its handlers. Next the state becomes NotReady, so late callbacks checking IsInitialized
        /// drop their work. Last, the subscriptions made in Initialize are removed.
        /// </summary>
        public void Shutdown()
        {
            if (Dispatcher != null)
                VerifyAccess();
            DestroyRenderer();
            if (_cluster != null)
            {
                _cluster.StatusChanged -= Handle_ClusterStatusChanged;
                if (_cluster is IVcaCluster)
                {
                    (_cluster as IVcaCluster).NodePoolChanged -= Handle_NodePoolChanged;
                }
                ((IDisposable)_cluster).Dispose();
                _cluster = null;
            }
            CurrentState = RenderingState.NotReady;
            delayedBatchOperator.InvocationAdded -= delayedBatchOperator_InvocationAdded;
            ((ITransactor)documentTransactor).TransactionComplete -= documentTransactor_TransactionComplete;
            viewportTransactor.TransactionComplete -= viewportTransactor_TransactionComplete;
            userSettings.PropertyChanged -= HandleUserSettingsPropertyChanged;
        }

        /// <summary>
        /// Pause nests. Only the call that takes the count from 0 to 1 cancels the pass and raises
        /// IsPausedChanged; later calls just count. Example: Pause, Pause, Unpause leaves the count
        /// at 1, still paused.
        /// </summary>
        public void Pause()
        {
            VerifyAccess();
            if (!IsInitialized)
            {
                return;
            }
            if (pauseCount == 0)
            {
                Cease();
                pauseCount++;
                IsPausedChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                pauseCount++;
            }
        }

        /// <summary>
        /// Each Unpause undoes one Pause, and reaching 0 restarts through Start. An extra call at 0
        /// logs a warning and changes nothing.
        /// </summary>
        public void Unpause()
        {
            VerifyAccess();
            if (!IsInitialized)
            {
                return;
            }
            if (pauseCount == 0)
            {
                log.Warn("Pause count is already 0.");
                return;
            }
            pauseCount--;
            if (pauseCount == 0)
            {
                Start();
            }
        }

        public bool IsPaused => pauseCount > 0;

        private bool FrameAvailable => RendererIterations() > 0;

        /// <summary>
        /// Renders are skipped only when paused and at least one iteration exists. A paused driver
        /// with no frame yet still renders until one appears.
        /// </summary>
        private bool IsPausedAndFrameAvailable => IsPaused && FrameAvailable;

        /// <summary>
        /// Raises IsPausedChanged so listeners re-read IsPaused, then queues a render.
        /// </summary>
        private void Start()
        {
            VerifyAccess();
            IsPausedChanged?.Invoke(this, EventArgs.Empty);
            QueueRender();
        }

        /// <summary>
        /// Cancels a pass only when CurrentState shows one in flight, then forces Idle so
        /// QueueRender can act again.
        /// </summary>
        private void Cease()
        {
            VerifyAccess();
            log.Debug("Cease called. JobStatus=" + CurrentState.ToString());
            if (Renderer != null && (CurrentState == RenderingState.Rendering || CurrentState == RenderingState.PreRender || CurrentState == RenderingState.PostRender))
            {
                Renderer.Cancel(false);
            }
            CurrentState = RenderingState.Idle;
        }

        /// <summary>
        /// Runs on the dispatcher after each frame. It returns to Idle, records errors and frame
        /// counts, raises FrameRendered, then decides on the next pass. Display Off stops here,
        /// Wait mode stops while its debounce timer runs, and other non-progressive modes also
        /// stop.
        /// </summary>
        private void HandleFrameReady(Daldarix.Common.Base.Renderer.FrameReadyEventArgs eventArgs)
        {
            VerifyAccess();
            if (!IsInitialized)
            {
                log.Info("Shutting down - ignoring HandleFrameReady");
                return;
            }
            CurrentState = RenderingState.Idle;
            // When paused with a frame, this frame is not published and no further pass follows.
            if (IsPausedAndFrameAvailable)
            {
                return;
            }
            if (_stats != null)
            {
                _stats.Exception = eventArgs.Exception;
            }
            if (_stats != null)
            {
                _stats.FrameUpdate(RendererIterations(), eventArgs.ImageUnchanged);
            }
            InvokeFrameRendered(new FrameReadyEventArgs(eventArgs));
            if (userSettings.DisplayMethod == DisplayMethodEnum.Off)
            {
                return;
            }
            if (userSettings.DisplayMethod != DisplayMethodEnum.Progressive)
            {
                if (userSettings.DisplayMethod != DisplayMethodEnum.Wait || (waitModeCancelTimer != null && waitModeCancelTimer.IsEnabled))
                {
                    return;
                }
            }
            // Hands the frame to the frame queue, then stops once the sample limit is reached.
            // With a limit of 100 and 100 iterations, no further pass is queued.
            DoQueue();
            if (RendererIterations() >= viewManager.GetSampleCount())
            {
                CurrentState = RenderingState.Idle;
                return;
            }
            // A pass that ended neither complete nor in error continues with another pass. A
            // complete or failed one leaves the driver Idle.
            if (eventArgs.Result != RenderResult.Complete && eventArgs.Result != RenderResult.Error)
            {
                QueueRender();
                return;
            }
            CurrentState = RenderingState.Idle;
        }

        private void viewportTransactor_TransactionComplete(object sender, System.EventArgs e)
        {
            DataChanged();
        }

        private void documentTransactor_TransactionComplete(object sender, System.EventArgs e)
        {
            DataChanged();
        }

        /// <summary>
        /// Central restart path for every change source. Calls from other threads are reposted to
        /// the dispatcher. Changes are ignored after shutdown and while suppressed.
        /// </summary>
        private void DataChanged()
        {
            if (!CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(DataChanged));
                return;
            }
            if (!IsInitialized)
            {
                log.Info("Shutting Down - ignoring data change");
                return;
            }
            if (SuppressWaitModeTrigger)
            {
                return;
            }
            renderCallsSinceLastDataChange = 0;
            lastDataChangedAt = DateTime.Now;
            // The first change with preview allowed switches preview on and always restarts.
            // Otherwise, with preview allowed, a restart happens only if the last render ran at
            // Descaling 1. Without preview, it needs a frame, no renderer, or inline rendering. At
            // Descaling 3 during preview, a change only updates the timestamp, which keeps preview
            // alive.
            if (AllowPreviewMode && !PreviewMode)
            {
                PreviewMode = true;
                _previewModeFirstFrame = true;
            }
            else
            {
                bool restart = false;
                if (AllowPreviewMode)
                {
                    if (renderTargets.Descaling == 1)
                    {
                        restart = true;
                    }
                }
                else if (FrameAvailable || Renderer == null || _isInlineRendering)
                {
                    restart = true;
                }
                if (!restart)
                {
                    return;
                }
            }
            // The running pass is cancelled except during inline rendering and in Cluster mode.
            if (Renderer != null && !_isInlineRendering && userSettings.RendererSelection != RenderingMethodEnum.Cluster)
            {
                Renderer.Cancel(true);
            }
            _stats.Restart();
            if (IsPausedAndFrameAvailable)
            {
                return;
            }
            // Wait mode debounces. The first change creates the timer, which this DispatcherTimer
            // constructor starts. Each later change restarts the countdown, so rendering begins
            // only after changes pause. Progressive mode queues at once, and other display methods
            // queue nothing here.
            if (userSettings.DisplayMethod == DisplayMethodEnum.Wait)
            {
                if (waitModeCancelTimer == null)
                {
                    waitModeCancelTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(WaitModeDelayTimerMilliseconds), DispatcherPriority.Background, ReBeginRendering, Dispatcher);
                    return;
                }
                waitModeCancelTimer.Stop();
                waitModeCancelTimer.Start();
            }
            else if (userSettings.DisplayMethod == DisplayMethodEnum.Progressive)
            {
                QueueRender();
            }
        }

        /// <summary>
        /// Restarts as for a data change and marks the next DoRender to reapply view options and
        /// render with invalidation. The flag is set even when DataChanged ignores the change.
        /// </summary>
        public void Invalidate()
        {
            DataChanged();
            _invalidateNextFrame = true;
        }

        /// <summary>
        /// Timer tick for Wait mode. Stopping the timer makes it fire once per pause in changes and
        /// lets HandleFrameReady continue passes, since it checks IsEnabled.
        /// </summary>
        private void ReBeginRendering(object sender, System.EventArgs e)
        {
            VerifyAccess();
            _stats.Restart();
            waitModeCancelTimer.Stop();
            QueueRender();
        }

        /// <summary>
        /// Moves Idle to PreRender and posts DoRender. Further calls before DoRender runs see
        /// PreRender and do nothing, so a burst of requests collapses into one render.
        /// </summary>
        private void QueueRender()
        {
            if (CurrentState == RenderingState.Idle && !_isInlineRendering)
            {
                CurrentState = RenderingState.PreRender;
                Dispatcher.BeginInvoke(new VoidDelegate(DoRender));
            }
        }

        /// <summary>
        /// Queues a finished frame for display, unless paused with a frame, in which case the
        /// driver just goes Idle.
        /// </summary>
        private void DoQueue()
        {
            VerifyAccess();
            if (IsPausedAndFrameAvailable)
            {
                CurrentState = RenderingState.Idle;
                return;
            }
            frameQueueing.QueueFrame();
        }

        /// <summary>
        /// Runs queued by QueueRender, checking in order for shutdown, inline mode, a busy
        /// renderer, a stored error, pause with a frame and uninitialized targets. The first three
        /// return without touching the state; the others set Idle.
        /// </summary>
        private void DoRender()
        {
            VerifyAccess();
            if (!IsInitialized)
            {
                log.Info("Shutting down - ignoring DoRender");
                return;
            }
            if (_isInlineRendering)
            {
                return;
            }
            if (Renderer != null && Renderer.IsRendering)
            {
                log.Error("Renderer busy.");
                return;
            }
            // After a renderer error, rendering stays stopped until DataChanged's stats restart
            // clears the exception. The driver goes back to Idle, so that restart can queue again.
            if (_stats.Exception != null)
            {
                CurrentState = RenderingState.Idle;
                return;
            }
            if (IsPausedAndFrameAvailable || !renderTargets.IsInitialized)
            {
                CurrentState = RenderingState.Idle;
                return;
            }
            // Pending batch work runs with wait-mode triggering suppressed, so changes it causes
            // do not cancel and restart the pass about to begin.
            SuppressWaitModeTrigger = true;
            delayedBatchOperator.ExecuteInvocations();
            SuppressWaitModeTrigger = false;
            // Preview ends once no change has arrived within previewModeTimeOut, and rendering
            // goes back to full resolution. Inside that window, the downscale is adjusted only
            // while fewer than five iterations exist.
            if (PreviewMode)
            {
                if (DateTime.Now - lastDataChangedAt > previewModeTimeOut)
                {
                    PreviewMode = false;
                    renderTargets.Descaling = 1;
                }
                else if (RendererIterations() < 5)
                {
                    // The first preview frame reuses the last scale. Later frames compare the last
                    // frame time with the target: at 10 fps the target is 0.1 s, so a frame over
                    // 0.15 s raises the scale by one, one under 0.04 s lowers it, and the result
                    // stays within 2..6.
                    if (!_previewModeFirstFrame)
                    {
                        int framerate = Math.Max(userSettings.InteractiveFramerate, 1);
                        double targetFrameSeconds = 1d / framerate;
                        double lastFrameSeconds = lastFrameDuration.TotalSeconds;
                        if (lastFrameSeconds > targetFrameSeconds * 1.5)
                        {
                            lastPreviewModePixelScale++;
                        }
                        if (lastFrameSeconds < targetFrameSeconds * 0.4f)
                        {
                            lastPreviewModePixelScale--;
                        }
                        lastPreviewModePixelScale = MathHelpers.Clamp(lastPreviewModePixelScale, 2, 6);
                        renderTargets.Descaling = lastPreviewModePixelScale;
                        previewModeResizedAt = DateTime.Now;
                    }
                    else
                    {
                        renderTargets.Descaling = lastPreviewModePixelScale;
                    }
                    _previewModeFirstFrame = false;
                }
            }
            else
            {
                renderTargets.Descaling = 1;
            }
            // The renderer and any cluster connection are created here when needed, before frame
            // timing starts.
            IRenderTarget target = renderTargets.NormalModeTarget;
            ValidateRenderer();
            _stats.FrameStarted();
            lastRenderStarted = DateTime.Now;
            // SetViewOptions runs before BeginRender, so the invalidated frame uses current
            // options.
            if (_invalidateNextFrame)
            {
                SetViewOptions();
            }
            Renderer.BeginRender(target, _invalidateNextFrame);
            _invalidateNextFrame = false;
            renderCallsSinceLastDataChange++;
        }

        /// <summary>
        /// In Cluster mode with changed settings, reconnects the cluster first, since that destroys
        /// the existing renderer. A missing renderer is then created for the view's scene with the
        /// selected method, hooked to frame and event callbacks, and given options and render
        /// layer. Pending video options are applied last.
        /// </summary>
        private void ValidateRenderer()
        {
            if (userSettings.RendererSelection == RenderingMethodEnum.Cluster && clusterSettingsChanged)
            {
                InitializeClusterFromUserSettings();
                UpdateRenderOptions();
            }
            if (Renderer == null)
            {
                _stats.Restart();
                Renderer = RendererApi.CreateRenderer(viewManager.SceneName, userSettings.RendererSelection.ToRendererName(), false, null);
                Renderer.FrameReady += RendererOnFrameReady;
                Renderer.RenderEvent += RendererOnEvent;
                RenderOptionsChanged();
                SetViewOptions();
                UpdateRenderLayer();
            }
            UpdateRenderOptions();
        }

        /// <summary>
        /// Unhooks handlers before cancelling and disposing, so callbacks from the old renderer
        /// stop reaching this driver. Then forces Idle, so the next QueueRender can run.
        /// </summary>
        private void DestroyRenderer()
        {
            if (Renderer != null)
            {
                Renderer.FrameReady -= RendererOnFrameReady;
                Renderer.RenderEvent -= RendererOnEvent;
                Renderer.Cancel(true);
                Renderer.Dispose();
                Renderer = null;
                CurrentState = RenderingState.Idle;
            }
        }

        private void RendererOnFrameReady(object sender, Daldarix.Common.Base.Renderer.FrameReadyEventArgs e)
        {
            if (!IsInitialized)
            {
                log.Warn("Not Initialized - ignoring frame ready");
                return;
            }
            // Interrupted renders are requeued at once. This runs on the renderer's thread, so the
            // render state is reset and the render queued on the dispatcher, which owns that state.
            if (e.Result == RenderResult.Interrupted)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (IsInitialized)
                    {
                        CurrentState = RenderingState.Idle;
                        QueueRender();
                    }
                }));
                return;
            }
            // Maps cluster error codes to a connection status in the statistics. Other codes leave
            // the status unchanged but still raise ClusterStatusChanged.
            if (!e.IsSuccessful && _cluster != null && e.Exception != null)
            {
                RendererErrorCodeEnum errorCode = e.Exception.ErrorCode;
                if (errorCode == RendererErrorCodeEnum.ClusterConnectionFailed || errorCode == RendererErrorCodeEnum.ClusterAuthenticationFailed)
                {
                    _stats.ConnectionStatus = ConnectionStatus.Error;
                }
                else if (errorCode == RendererErrorCodeEnum.ClusterConnectionTimeout)
                {
                    _stats.ConnectionStatus = ConnectionStatus.Timeout;
                }
                else if (errorCode == RendererErrorCodeEnum.ClusterConnectionRefused)
                {
                    _stats.ConnectionStatus = ConnectionStatus.Refused;
                }
                ClusterStatusChanged?.Invoke(this, new ClusterStatusEventArgs(e.Exception.ErrorCode));
            }
            // On success, the rendered target is copied into the display copy and the frame time
            // is recorded, but only once an iteration exists. Every result except Interrupted then
            // reaches HandleFrameReady on the dispatcher.
            if (e.IsSuccessful && renderTargets != null && renderTargets.NormalModeCopy != null)
            {
                if (_cluster != null && _stats.ConnectionStatus != ConnectionStatus.Rendering)
                {
                    _stats.ConnectionStatus = ConnectionStatus.Rendering;
                    if (ClusterStatusChanged != null && e.Exception != null)
                    {
                        ClusterStatusChanged(this, new ClusterStatusEventArgs(e.Exception.ErrorCode));
                    }
                }
                if (RendererIterations() > 0)
                {
                    renderTargets.NormalModeCopy.CopyFromRenderTarget(renderTargets.NormalModeTarget);
                    lastFrameDuration = DateTime.Now - lastRenderStarted;
                }
            }
            Dispatcher.BeginInvoke(new FrameReadyDelegate(HandleFrameReady), e);
        }

        /// <summary>
        /// Turns renderer events into statistics. Progress events track upload state, byte counts
        /// and completion, and log events are scanned for connection text.
        /// </summary>
        private void RendererOnEvent(object sender, System.EventArgs e)
        {
            if (_stats == null)
            {
                return;
            }
            RenderProgressEventArgs progressArgs = e as RenderProgressEventArgs;
            if (progressArgs != null)
            {
                if (progressArgs.Kind == RenderProgressEventArgs.ProgressEnum.BridgeUploadState)
                {
                    _stats.Status = RenderingOptionsResource.NeurayRenderDriver_Uploading_data_for_Cluster_rendering_StatusMessage;
                    RenderProgressEventArgs.BridgeUploadStateEnum uploadState = RenderProgressEventArgs.BridgeUploadStateEnum.None;
                    // Upload state codes 0 to 2 mean preparing and reset the byte counters; 3, 4
                    // and 5 map to uploading, processing and complete. Any other value leaves
                    // None.
                    switch ((int)progressArgs.Value)
                    {
                        case 0:
                        case 1:
                        case 2:
                            uploadState = RenderProgressEventArgs.BridgeUploadStateEnum.Preparing;
                            _stats.BridgeUploadTotalBytesToSend = 0;
                            _stats.BridgeUploadTotalBytesSent = 0;
                            break;
                        case 3:
                            uploadState = RenderProgressEventArgs.BridgeUploadStateEnum.Uploading;
                            break;
                        case 4:
                            uploadState = RenderProgressEventArgs.BridgeUploadStateEnum.Processing;
                            break;
                        case 5:
                            uploadState = RenderProgressEventArgs.BridgeUploadStateEnum.Complete;
                            break;
                    }
                    // Any state but Complete makes sure a progress job exists, creating it only
                    // once. Complete disposes it.
                    if (uploadState != RenderProgressEventArgs.BridgeUploadStateEnum.Complete)
                    {
                        if (boostUploadProgressState == null)
                        {
                            boostUploadProgressState = progressManager.CreateJob(RenderingOptionsResource.NRD_BoostUpload, ProgressCategories.Background);
                            boostUploadProgressMasterTask = boostUploadProgressState.CreateTask(1f, RenderingOptionsResource.NRD_BoostUpload);
                            boostUploadProgressMasterTask.SuppressSubtaskDescriptions = true;
                        }
                    }
                    else
                    {
                        DisposeBoostUploadProgress();
                    }
                    log.Info("Boost now in upload state " + uploadState.ToString() + ".");
                    _stats.BridgeUploadState = uploadState;
                    // Connection status follows the upload: Uploading until complete, then
                    // Rendering.
                    if (_stats.BridgeUploadState != RenderProgressEventArgs.BridgeUploadStateEnum.Complete)
                    {
                        _stats.ConnectionStatus = ConnectionStatus.Uploading;
                    }
                    else
                    {
                        _stats.ConnectionStatus = ConnectionStatus.Rendering;
                    }
                }
                else if (progressArgs.Kind == RenderProgressEventArgs.ProgressEnum.BridgeUploadTotalBytesToSend)
                {
                    log.Info("Boost in upload state " + _stats.BridgeUploadState.ToString() + ": TotalBytesToSend is now " + progressArgs.Value.ToString());
                    _stats.BridgeUploadTotalBytesToSend = (int)progressArgs.Value;
                    UpdateBoostUploadProgress();
                }
                else if (progressArgs.Kind == RenderProgressEventArgs.ProgressEnum.BridgeUploadTotalBytesSent)
                {
                    log.Info("Boost in upload state " + _stats.BridgeUploadState.ToString() + ": TotalBytesSent is now " + progressArgs.Value.ToString());
                    _stats.BridgeUploadTotalBytesSent = (int)progressArgs.Value;
                    UpdateBoostUploadProgress();
                }
                else if (progressArgs.Kind == RenderProgressEventArgs.ProgressEnum.Completed)
                {
                    // Completion clears status and progress and disposes any upload job. The
                    // status returns to Rendering only if no error was recorded.
                    _stats.Status = null;
                    _stats.Progress = 0f;
                    if (_stats.Exception == null)
                    {
                        _stats.ConnectionStatus = ConnectionStatus.Rendering;
                    }
                    DisposeBoostUploadProgress();
                }
            }
            LogEventArgs logArgs = e as LogEventArgs;
            if (logArgs != null)
            {
                // Connection status is inferred from message text. Any error-level message sets a
                // failure status and stores the renderer's last error, which DoRender checks
                // before each pass.
                if (logArgs.Level == MessageLevel.Info)
                {
                    if (logArgs.Message.Contains("Connecting to remote"))
                    {
                        _stats.ConnectionStatus = ConnectionStatus.Connecting;
                    }
                    else if (logArgs.Message.Contains("Successfully started"))
                    {
                        _stats.ConnectionStatus = ConnectionStatus.Connected;
                    }
                    else if (logArgs.Message.Contains("Removed session"))
                    {
                        _stats.ConnectionStatus = ConnectionStatus.None;
                    }
                }
                else if (logArgs.Level == MessageLevel.Error)
                {
                    if (logArgs.Message.Contains("Timeout"))
                    {
                        _stats.ConnectionStatus = ConnectionStatus.Timeout;
                    }
                    else if (logArgs.Message.Contains("refused"))
                    {
                        _stats.ConnectionStatus = ConnectionStatus.Refused;
                    }
                    else
                    {
                        _stats.ConnectionStatus = ConnectionStatus.Error;
                    }
                    _stats.Exception = Renderer.LastError;
                }
                // Every log message is forwarded to the statistics, whatever its level.
                _stats.Message(logArgs);
            }
        }

        /// <summary>
        /// Progress is bytes sent over bytes to send, clamped to 0..1; 250 of 1000 gives 0.25.
        /// Skipped when the total is 0 or no job exists.
        /// </summary>
        private void UpdateBoostUploadProgress()
        {
            if (_stats.BridgeUploadTotalBytesToSend > 0 && boostUploadProgressMasterTask != null)
            {
                boostUploadProgressMasterTask.SetProgress(MathHelpers.Clamp((float)_stats.BridgeUploadTotalBytesSent / (float)_stats.BridgeUploadTotalBytesToSend, 0f, 1f));
            }
        }

        /// <summary>
        /// Both fields are nulled, so a repeat call does nothing and the next upload creates a
        /// fresh job.
        /// </summary>
        private void DisposeBoostUploadProgress()
        {
            if (boostUploadProgressMasterTask != null)
            {
                boostUploadProgressMasterTask.Dispose();
            }
            boostUploadProgressMasterTask = null;
            if (boostUploadProgressState != null)
            {
                boostUploadProgressState.Dispose();
            }
            boostUploadProgressState = null;
        }

        /// <summary>
        /// Reconnects from the current settings. Returns false only when a connection attempt
        /// fails.
        /// </summary>
        public bool ReinitializeClusterFromUserSettings()
        {
            return InitializeClusterFromUserSettings();
        }

        /// <summary>
        /// Drops any existing connection together with its renderer. Returns true without
        /// connecting when the API is missing, lacks cluster support or is not initialized.
        /// clusterSettingsChanged then stays set, so ValidateRenderer tries again on the next
        /// render.
        /// </summary>
        private bool InitializeClusterFromUserSettings()
        {
            if (_cluster != null)
            {
                DestroyRenderer();
                log.Debug("Disconnecting from existing cluster.");
                if (_cluster is IVcaCluster)
                {
                    (_cluster as IVcaCluster).NodePoolChanged -= Handle_NodePoolChanged;
                }
                _cluster.StatusChanged -= Handle_ClusterStatusChanged;
                ((IDisposable)_cluster).Dispose();
            }
            _cluster = null;
            IRendererApi rendererApi = rendererApiProvider.RendererApi;
            if (rendererApi == null || !rendererApiProvider.RendererApi.Details.SupportsClusterRendering || !rendererApiProvider.IsInitialized)
            {
                return true;
            }
            // From here on, the settings count as applied even if connecting fails.
            clusterSettingsChanged = false;
            IClusterManager clusterManager = rendererApi.ClusterManager;
            string clusterAddress = userSettings.ClusterAddress;
            // An empty address connects nothing but still notifies listeners.
            if (string.IsNullOrEmpty(clusterAddress))
            {
                ClusterStatusChanged?.Invoke(this, new ClusterStatusEventArgs(RendererErrorCodeEnum.Unknown));
                return true;
            }
            // IVcaCluster connections take credentials and report node-pool changes; otherwise a
            // bridge connection is made from the address alone.
            if (userSettings.IsVcaCluster)
            {
                _cluster = clusterManager.CreateVcaConnection(clusterAddress, userSettings.ClusterUsername, userSettings.ClusterPassword);
                (_cluster as IVcaCluster).NodePoolChanged += Handle_NodePoolChanged;
            }
            else
            {
                _cluster = clusterManager.CreateBridgeConnection(clusterAddress, null);
            }
            // Marks video options stale, so UpdateRenderOptions sends them for the new connection.
            RenderOptionsChanged();
            // Connect reserves up to the configured node count. On success, status changes are
            // forwarded. On failure, the connection is disposed and false returned. Both paths
            // notify listeners.
            if (_cluster.Connect(userSettings.MaxClusterNodesToReserve))
            {
                log.Debug(string.Format("Successfully connectied to cluster {0} @ {1}", userSettings.ClusterUsername, userSettings.ClusterAddress));
                _cluster.StatusChanged += Handle_ClusterStatusChanged;
                ClusterStatusChanged?.Invoke(this, new ClusterStatusEventArgs(RendererErrorCodeEnum.Unknown));
                return true;
            }
            log.Debug(string.Format("Failed to connect to cluster {0} @ {1}", userSettings.ClusterUsername, userSettings.ClusterAddress));
            _cluster.StatusChanged -= Handle_ClusterStatusChanged;
            ((IDisposable)_cluster).Dispose();
            _cluster = null;
            ClusterStatusChanged?.Invoke(this, new ClusterStatusEventArgs(RendererErrorCodeEnum.Unknown));
            return false;
        }

        /// <summary>
        /// Forwards cluster status changes as ClusterStatusChanged with code Unknown, as the
        /// node-pool handler below also does.
        /// </summary>
        private void Handle_ClusterStatusChanged(object sender, System.EventArgs e)
        {
            ClusterStatusChanged?.Invoke(this, new ClusterStatusEventArgs(RendererErrorCodeEnum.Unknown));
        }

        private void Handle_NodePoolChanged(object sender, System.EventArgs e)
        {
            ClusterStatusChanged?.Invoke(this, new ClusterStatusEventArgs(RendererErrorCodeEnum.Unknown));
        }

        /// <summary>
        /// Reports None with no connection. An active connection defers to the status the
        /// statistics track from renderer events, an inactive one reads as Connecting, and any
        /// other status as Error.
        /// </summary>
        public ConnectionStatus ClusterConnectionStatus
        {
            get
            {
                if (_cluster == null)
                {
                    return Daldarix.Common.Base.Renderer.ConnectionStatus.None;
                }
                switch (_cluster.Status)
                {
                    case Daldarix.Common.Interfaces.Iray.ClusterStatus.Active:
                        return _stats.ConnectionStatus;
                    case Daldarix.Common.Interfaces.Iray.ClusterStatus.Inactive:
                        return Daldarix.Common.Base.Renderer.ConnectionStatus.Connecting;

                    default:
                        return Daldarix.Common.Base.Renderer.ConnectionStatus.Error;
                }
            }
        }

        /// <summary>
        /// Returns null, not an empty sequence, when there is no connection or it is not an
        /// IVcaCluster.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Daldarix.Common.Interfaces.Iray.IClusterNode> GetReservedVcaNodes()
        {
            if (_cluster is Daldarix.Common.Interfaces.Iray.IVcaCluster)
            {
                return (_cluster as Daldarix.Common.Interfaces.Iray.IVcaCluster).GetReservedNodes();
            }
            return null;
        }
    }
}
