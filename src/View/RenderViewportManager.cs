/*
 * Controls when viewport rendering is set up, paused, resumed and torn down, using a nested pause
 * counter. Initialize starts the counter at one; the Unpause that brings it to zero first sets up
 * the renderer API, document manager, render targets, view manager and driver in that order, then
 * resumes the driver. Shutdown tears down the driver, view manager, render targets and document
 * manager in reverse of that order and clears the initialized flag. The next Unpause that reaches
 * zero therefore sets everything up again.
 */
using System;
using Daldarix.Common.DataModel.Currents;
using Daldarix.Common.Interfaces.IO;
using Daldarix.Common.Interfaces.Raytrace.Drawing;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Daldarix.Raytrace.RendererApi.Mapper.Mappers;
using Daldarix.Raytrace.RendererInterface;

namespace Daldarix.Raytrace.Drawing.Viewer.View
{
    public class RenderViewportManager : IRenderViewportManager
    {
        private IRendererDocumentManager _rendererDocumentManager;
        private IRenderDriver _renderDriver;
        private IRenderTargets _renderTargets;
        private IRenderViewManager _renderViewManager;
        private IRendererApiManager _rendererApiManager;
        private IAnimationCurrents animationCurrents;
        private ICommandLine commandLine;

        public event EventHandler IsPausedChanged;

        public void InvokeIsPausedChanged()
        {
            var isPausedChanged = IsPausedChanged;
            if (isPausedChanged != null)
                isPausedChanged(this, EventArgs.Empty);
        }

        public RenderViewportManager(IRendererDocumentManager rendererDocumentManager, IRenderDriver renderDriver, IRenderTargets renderTargets, IRenderViewManager renderViewManager, IRendererApiManager rendererApiManager, IAnimationCurrents animationCurrents, ICommandLine commandLine)
        {
            this._rendererDocumentManager = rendererDocumentManager;
            this.animationCurrents = animationCurrents;
            this.commandLine = commandLine;
            this._rendererApiManager = rendererApiManager;
            this._renderViewManager = renderViewManager;
            this._renderTargets = renderTargets;
            this._renderDriver = renderDriver;
        }

        public bool IsPaused
        {
            // Pause and Unpause nest, so the manager stays paused until every Pause has been
            // matched by an Unpause.
            get { return pauseCount > 0; }
        }

        public void Initialize(bool startPaused)
        {
            // One pending pause means that with startPaused false, the single Unpause below brings
            // the count to 0 and starts rendering. With startPaused true, the caller must call
            // Unpause once later.
            pauseCount = 1;
            if (!startPaused)
            {
                Unpause();
            }
        }

        public void Shutdown(bool clearAnimationCurrents = true)
        {
            // A second call, or a call before rendering was ever set up, does nothing.
            if (!IsInitialized) return;
            IsInitialized = false;

            _renderDriver.Shutdown();
            _renderViewManager.Shutdown();
            _renderTargets.Shutdown();
            _rendererDocumentManager.Shutdown(true);
            // When cleared, the next setup passes null to the document manager and view manager in
            // place of the animation data.
            if (clearAnimationCurrents)
                animationCurrents = null;
        }
        private bool IsInitialized = false;

        public void Pause()
        {
            ++pauseCount;

            // Only the move from 0 to 1 pauses the driver and raises the event. For example,
            // Pause, Pause, Unpause takes the count 1, 2, 1, so the driver is paused once and
            // stays paused.
            if (1 == pauseCount)
            {
                _renderDriver.Pause();
                InvokeIsPausedChanged();
            }
        }

        public void Unpause()
        {
            --pauseCount;

            // While other pauses are still outstanding, the driver stays paused and no event is
            // raised.
            if (pauseCount > 0) return;

            // Setup is deferred until the first time the counter reaches zero, or the first time
            // after Shutdown.
            if (!IsInitialized)
            {
                InitializeViewportRendering();
            }

            _renderDriver.Unpause();
            InvokeIsPausedChanged();
        }

        private int pauseCount = 0;

        public void InitializeViewportRendering()
        {
            // Setting the flag first keeps a repeated call from running setup twice.
            if (IsInitialized)
                return;
            IsInitialized = true;

            if (!_rendererApiManager.IsInitialized)
            {
                // The option's presence alone decides the flag; its value is not read.
                _rendererApiManager.InitializeRenderer(commandLine.GetOption("adminhttp") != null);
            }

            if (!_rendererDocumentManager.IsInitialized)
            {
                _rendererDocumentManager.Initialize(animationCurrents);
            }

            _renderTargets.InitializeTargets();
            _renderViewManager.Initialize(animationCurrents);
            _renderDriver.Initialize(true);
        }

        /// <summary>
        /// Yields null when the injected manager is not a RendererDocumentManager, because the cast
        /// uses as.
        /// </summary>
        public RendererDocumentManager RendererDocManager { get { return _rendererDocumentManager as RendererDocumentManager; } }
    }
}
