/*
 * Renders the current project into an offscreen frame and returns it as a WPF BitmapImage, in
 * three variants that share one recipe. Each makes a BaseFrameContext with an offscreen target and
 * constructs a drawing strategy in the bridge context. It initializes that strategy with the
 * injected currents, selections and asset accessor, hides manipulators, selections and world axes,
 * then hands the context to the drawing manager. Snapshot and CompositedSnapshot draw renderer
 * output at the normal-mode target's size and differ only in the flag passed to
 * DrawFrameIntoBitmapImage. DrawingSnapshot draws a viewport strategy at a size the caller
 * chooses.
 */
using Daldarix.Common.DataModel.Currents;
using Daldarix.Common.DataModel.Selections;
using Daldarix.Raytrace.Drawing.Viewer.Drawing;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.UDrive.Drawing.Interfaces;
using Daldarix.UDrive.ProjectDrawing;
using Daldarix.UDrive.ProjectDrawing.DrawingStrategy;
using Daldarix.UDrive.ProjectDrawing.Interfaces;
using System.Windows;
using System.Windows.Media.Imaging;
using DrawingFormat = Daldarix.Common.Interfaces.Draw.Format;
using Daldarix.Common.Interfaces.System;
using Daldarix.Common.Interfaces.Progress;
using Daldarix.Common.DataModel.Interfaces;

namespace Daldarix.Raytrace.Drawing.Viewer.Snapshot
{
    public class RenderSnapshotManager : IRenderSnapshotManager
    {
        /// <summary>
        /// These are injected once in the constructor and reused by every snapshot call; no method
        /// reassigns them.
        /// </summary>
        private readonly IDrawingManager drawingManager;
        private readonly IRenderTargets renderTargets;
        private readonly IProjectDrawingManager projectDrawingManager;
        private readonly IAnimationCurrents projectCurrents;
        private readonly IAnimationSelections projectSelections;
        private readonly IAnimationAssetAccessor assetAccessor;
        private readonly IRenderingProductSettings productSettings;

        public RenderSnapshotManager(IRenderTargets renderTargets,
            IProjectDrawingManager projectDrawingManager,
            IDrawingManager drawingManager,
            IAnimationSelections projectSelections,
            IAnimationCurrents projectCurrents,
            IRenderingProductSettings productSettings,
            IAnimationAssetAccessor assetAccessor)
        {
            this.renderTargets = renderTargets;
            this.assetAccessor = assetAccessor;
            this.productSettings = productSettings;
            this.projectCurrents = projectCurrents;
            this.projectSelections = projectSelections;
            this.projectDrawingManager = projectDrawingManager;
            this.drawingManager = drawingManager;
        }

        ///<summary>
        /// This is the same as the method Snapshot except that it will use the colorized version of the canvases in the composited mode.
        ///</summary>
        public BitmapImage CompositedSnapshot(IProgressState progressState)
        {
            //create a DrawContext
            var drawContext = new BaseFrameContext();
            // The offscreen rectangle is taken from NormalModeTarget, so the frame is drawn at the
            // same width and height as the renderer's normal-mode target.
            drawContext.DrawIntoOffscreenTarget(new Int32Rect(0, 0, renderTargets.NormalModeTarget.Width, renderTargets.NormalModeTarget.Height), DrawingFormat.D2_UnsignedNormInt_Unorm);

            //image mode - display renderer output
            var drawingStrategy = projectDrawingManager.ConstructStrategyInBridgeContext<RenderDisplayDrawingStrategy>();
            // Stereo visualization is turned off for the capture in all three methods.
            drawingStrategy.EnableStereoVisualization = false;

            // Render targets are assigned before Initialize is called; the viewport strategy in
            // DrawingSnapshot receives none.
            drawingStrategy.AssignRenderTargets(renderTargets);
            drawingStrategy.Initialize(projectCurrents, projectSelections, assetAccessor);
            drawContext.DrawingStrategy = drawingStrategy;

            // Manipulators, selections and world axes are hidden, so these editing overlays are
            // left out of the bitmap.
            drawContext.DrawingSettings.ShowManipulators = false;
            drawContext.DrawingSettings.ShowSelections = false;
            drawContext.DrawingSettings.ShowWorldAxes = false;

            // Passing true is the only difference from Snapshot, which passes false; what the flag
            // changes is decided by the drawing manager.
            return drawingManager.DrawFrameIntoBitmapImage(drawContext, true, progressState);
        }

        ///<inheritdoc />
        public BitmapImage Snapshot(IProgressState progressState)
        {
            //create a DrawContext
            var drawContext = new BaseFrameContext();
            drawContext.DrawIntoOffscreenTarget(new Int32Rect(0, 0, renderTargets.NormalModeTarget.Width, renderTargets.NormalModeTarget.Height), DrawingFormat.D2_UnsignedNormInt_Unorm);

            //image mode - display renderer output
            var drawingStrategy = projectDrawingManager.ConstructStrategyInBridgeContext<RenderDisplayDrawingStrategy>();
            drawingStrategy.EnableStereoVisualization = false;
            drawingStrategy.AssignRenderTargets(renderTargets);
            drawingStrategy.Initialize(projectCurrents, projectSelections, assetAccessor);
            drawContext.DrawingStrategy = drawingStrategy;

            drawContext.DrawingSettings.ShowManipulators = false;
            drawContext.DrawingSettings.ShowSelections = false;
            drawContext.DrawingSettings.ShowWorldAxes = false;

            return drawingManager.DrawFrameIntoBitmapImage(drawContext, false, progressState);
        }

        ///<inheritdoc />
        public BitmapImage DrawingSnapshot(IProgressState progressState, Size resolution)
        {
            //create a DrawContext
            var drawContext = new BaseFrameContext();
            // Width and height are cast to int, which truncates: a requested 640.9 x 480.5 becomes
            // a 640 x 480 target.
            drawContext.DrawIntoOffscreenTarget(new Int32Rect(0, 0, (int)resolution.Width, (int)resolution.Height), DrawingFormat.D2_UnsignedNormInt_Unorm);

            // A viewport strategy is used here instead of the render-display one, and no render
            // targets are assigned to it.
            var drawingStrategy = projectDrawingManager.ConstructStrategyInBridgeContext<ViewportProjectDrawingStrategy>();
            drawingStrategy.EnableStereoVisualization = false;
            drawingStrategy.Initialize(projectCurrents, projectSelections, assetAccessor);
            drawContext.DrawingStrategy = drawingStrategy;

            drawContext.DrawingSettings.ShowManipulators = false;
            drawContext.DrawingSettings.ShowSelections = false;
            drawContext.DrawingSettings.ShowWorldAxes = false;

            return drawingManager.DrawFrameIntoBitmapImage(drawContext, false, progressState);
        }
    }
}
