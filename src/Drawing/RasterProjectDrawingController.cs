/*
 * Rasters the current project into a draw control's D3DImage. OnBuiltUp subscribes project,
 * animation, selection and editing-state events so that each one queues a frame for this
 * controller through the frame-queueing service, and OnTearingDown removes them. SetControlTarget
 * registers the controller and its control with that service. DoDrawing builds a new viewport
 * drawing strategy and draws either one ordinary frame or a batch of supersampled accumulation
 * samples. After an ordinary draw, a dispatcher timer waits for the post-move delay and then
 * queues accumulating draws, each re-arming it while another batch fits in the sample count.
 */
namespace Daldarix.Raytrace.Drawing.Viewer.Drawing
{
	using System;
	using Daldarix.Common.DataModel.Currents;
	using Daldarix.Common.DataModel.DataModels;
	using Daldarix.Common.Graphics.Interfaces.Asset;
	using Daldarix.Common.Interfaces.Drawing;
	using Daldarix.Common.Interfaces.Framework;
	using Daldarix.Common.Interfaces.Progress;
	using Daldarix.Common.Interfaces.Selection;
	using Daldarix.Common.Interfaces.UI;
	using Daldarix.UDrive.Drawing.Interfaces;
	using Daldarix.UDrive.ProjectDrawing.Controls;
	using Microsoft.Practices.ObjectBuilder;
	using Daldarix.UDrive.ProjectDrawing.DrawingStrategy;
	using Daldarix.UDrive.ProjectDrawing.Interfaces;
	using System.Windows.Threading;
	using Daldarix.Common.Graphics.Material;
	using Daldarix.Common.Asset.Direct3DWrapper;
	using Daldarix.Common.DataModel.Interfaces;
	using Daldarix.Common.DataModel.Manage;
	using Daldarix.Common.DataModel.Project;
	using Daldarix.Common.DataModel.Selections;
	using System.Windows;

	/// <summary>
	/// Draws a view that only rasters: no renderer and no render targets. Still views are refined
	/// with delayed post-move accumulation, as in the raster state of RenderProjectDrawingController.
	/// </summary>
	public class RasterProjectDrawingController : DispatcherObject, IDrawController, IProjectViewDrawingControllerSettings, IBuilderAware
	{
		private readonly IDrawingManager drawingManager;
		private readonly IFrameQueueing frameQueueing;
		private readonly IProjectDrawingManager projectDrawingManager;
		private readonly IProjectCurrents projectCurrents;
		private readonly IProjectDocument projectDocument;
		private readonly IChanges changes;
		private readonly IAnimationChanges animationChanges;
		private readonly IGlobalDrawingSettings globalDrawingSettings;
		private readonly IInterfaceEditingState interfaceEditingState;
		private readonly IProjectAssetAcquisitionManager projectAssetAcquisitionManager;
		private readonly IAnimationCurrents animationCurrents;
		private readonly IAnimationSelections animationSelections;
		private readonly IAnimationAssetAccessor animationAssetAccessor;
		private readonly IComposerProductSettings productSettings;
		/// <summary>
		/// Set by SetControlTarget; DoDrawing and ViewportTarget need it set before they are
		/// called.
		/// </summary>
		private IDrawControl drawControl;
		/// <summary>
		/// Created on the first arming and reused afterwards; it fires DoAccumulatedRaster, which
		/// stops it again.
		/// </summary>
		private DispatcherTimer timedAccumulationTimer;

		/// <summary>
		/// The bounds come from the draw control; assigning this property throws
		/// NotSupportedException.
		/// </summary>
		public Rect ViewportTarget { get { return drawControl.PixelBounds; } set { throw new NotSupportedException(); } }

		public IDrawControl DrawControl { get { return drawControl; } }

		/// <summary>
		/// True from the constructor on; when false, DoDrawing returns at once and neither draws
		/// nor arms the timer.
		/// </summary>
		public bool EnableDrawing { private get; set; }
		/// <summary>
		/// These drop-target values are copied into each new strategy that DoDrawing builds, so a
		/// change takes effect on the next draw.
		/// </summary>
		public IBaseDataModel DropTargetHighlight { private get; set; }
		public UserMaterial DropTargetHighlightMaterial { private get; set; }
		public TextureSet DropTargetHighlightMaterialTextures { private get; set; }
		public Guid DropTargetHighlightMaterialNodeGuid { private get; set; }

		/// <summary>
		/// Index of the next accumulation sample; an ordinary draw resets it to 0, and each
		/// accumulating draw raises it by PostMoveAccumulationFramesPerDraw.
		/// </summary>
		public int CurrentAccumulationFrame { get; set; }
		public bool NextRasterFrameUseAccumulation { get; set; }

		/// <summary>
		/// The next draw accumulates, starting again from sample 0.
		/// </summary>
		public void DoManualNextRasterAccum()
		{
			NextRasterFrameUseAccumulation = true;
			CurrentAccumulationFrame = 0;
		}

		/// <summary>
		/// Only stores the services; the event subscriptions wait for OnBuiltUp.
		/// </summary>
		public RasterProjectDrawingController(
			IDrawingManager drawingManager,
			IFrameQueueing frameQueueing,
			IProjectDrawingManager projectDrawingManager,
			IProjectCurrents projectCurrents,
			IGlobalDrawingSettings globalDrawingSettings,
			IProjectDocument projectDocument,
			IChanges changes,
			IInterfaceEditingState interfaceEditingState,
			IProjectAssetAcquisitionManager projectAssetAcquisitionManager,
			IAnimationCurrents animationCurrents,
			IAnimationSelections animationSelections,
			IAnimationAssetAccessor animationAssetAccessor,
			IAnimationChanges animationChanges,
			IComposerProductSettings productSettings)
		{
			this.drawingManager = drawingManager;
			this.frameQueueing = frameQueueing;
			this.projectDrawingManager = projectDrawingManager;
			this.projectCurrents = projectCurrents;
			this.globalDrawingSettings = globalDrawingSettings;
			this.projectDocument = projectDocument;
			this.changes = changes;
			this.interfaceEditingState = interfaceEditingState;
			this.projectAssetAcquisitionManager = projectAssetAcquisitionManager;
			this.animationCurrents = animationCurrents;
			this.animationSelections = animationSelections;
			this.animationAssetAccessor = animationAssetAccessor;
			this.animationChanges = animationChanges;
			this.productSettings = productSettings;
			EnableDrawing = true;
		}

		/// <summary>
		/// Each event queues a frame for this controller. ReferenceAdded goes through
		/// ProjectChanges_RefAdded so that new data references get their assets first.
		/// OnTearingDown must remove the same handlers.
		/// </summary>
		public void OnBuiltUp(string id)
		{
			projectCurrents.CurrentsChanged += QueueFrame;
			projectDocument.Initialized += QueueFrame;
			changes.ReferenceAdded += ProjectChanges_RefAdded;
			changes.ReferenceRemoved += QueueFrame;
			changes.PropertyChanged += QueueFrame;
			animationChanges.ReferenceAdded += QueueFrame;
			animationChanges.ReferenceRemoved += QueueFrame;
			animationChanges.PropertyChanged += QueueFrame;
			animationSelections.SelectionChanged += QueueFrame;
			interfaceEditingState.PropertyChanged += QueueFrame;
		}

		public void OnTearingDown()
		{
			projectCurrents.CurrentsChanged -= QueueFrame;
			projectDocument.Initialized -= QueueFrame;
			changes.ReferenceAdded -= ProjectChanges_RefAdded;
			changes.ReferenceRemoved -= QueueFrame;
			changes.PropertyChanged -= QueueFrame;
			animationChanges.ReferenceAdded -= QueueFrame;
			animationChanges.ReferenceRemoved -= QueueFrame;
			animationChanges.PropertyChanged -= QueueFrame;
			animationSelections.SelectionChanged -= QueueFrame;
			interfaceEditingState.PropertyChanged -= QueueFrame;
		}

		public void SetControlTarget(IDrawControl target)
		{
			// A null target unregisters using the control still held, so the queue receives the
			// same control it was registered with, and only then is the control cleared.
			if (target == null)
			{
				if (frameQueueing != null && frameQueueing.IsDrawControllerPresent(this))
				{
					frameQueueing.UnregisterDrawController(this, drawControl);
				}
				drawControl = null;
				return;
			}

			drawControl = target;
			// Registration happens only when this controller is not yet present in the queue, so
			// setting a target twice registers it once.
			if (frameQueueing != null && !frameQueueing.IsDrawControllerPresent(this))
			{
				frameQueueing.RegisterDrawController(this, drawControl);
			}
		}

		public void DoDrawing(QueueFrameType queuedFrameType, int framecount, bool doPresent, IProgressState progressState)
		{
			if (!EnableDrawing)
			{
				return;
			}

			// A zero-sized or hidden control skips the draw before the accumulation flag is read,
			// so a pending accumulating draw stays pending for the next call.
			if (drawControl.PixelWidth <= 0 || drawControl.PixelHeight <= 0 || !drawControl.IsVisible)
			{
				return;
			}

			var drawingContext = new BaseFrameContext
			{
				FinalDraw = !interfaceEditingState.IsEditing
			};
			drawingContext.DrawIntoD3DImage(drawControl.D3DImage, drawControl.PixelResolution);
			drawingContext.DrawingSettings.EnableWhiteBalance = true;
			// Assets for the current project are acquired before the strategy is built, with a
			// DummyProgressState rather than the caller's progressState.
			projectAssetAcquisitionManager.AcquireRelevantAssets(projectCurrents, false, new DummyProgressState());

			// A new strategy is built for every draw, so the drop-target settings and the frame
			// type match the current call.
			var strategy = BuildRasterDisplayStrategy();
			strategy.FrameType = queuedFrameType;
			strategy.DropTargetHighlight = DropTargetHighlight;
			strategy.DropTargetHighlightMaterial = DropTargetHighlightMaterial;
			strategy.DropTargetHighlightMaterialTextures = DropTargetHighlightMaterialTextures;
			strategy.DropTargetHighlightMaterialNodeGuid = DropTargetHighlightMaterialNodeGuid;
			strategy.Initialize(animationCurrents, animationSelections, animationAssetAccessor);
			drawingContext.DrawingStrategy = strategy;

			// Cameras, lights and animation paths are shown only with animation support, and
			// physics paths only with physics support.
			drawingContext.DrawingSettings.ShowCameras = productSettings.FeatureSettings.SupportsAnimation;
			drawingContext.DrawingSettings.ShowLights = productSettings.FeatureSettings.SupportsAnimation;
			drawingContext.DrawingSettings.ShowAnimationPath = productSettings.FeatureSettings.SupportsAnimation;
			drawingContext.DrawingSettings.ShowPhysicsPath = productSettings.FeatureSettings.SupportsPhysics;

			// The flag is used up by this draw. An ordinary draw resets the accumulation count and
			// arms the delay timer; an accumulating draw re-arms it only if another full batch
			// still fits.
			var useNextAccumulations = NextRasterFrameUseAccumulation;
			NextRasterFrameUseAccumulation = false;
			if (!useNextAccumulations)
			{
				if (globalDrawingSettings.EnablePostMoveAccumulation)
				{
					CurrentAccumulationFrame = 0;
					StartTimerForAccumulatedRaster();
				}
				drawingManager.DrawFrame(drawingContext, progressState);
			}
			else
			{
				// Re-arming only while a full batch still fits ends the chain. With a count of 16
				// and 4 per draw, the draws starting at 0, 4 and 8 re-arm the timer (4, 8 and 12
				// are below 16), and the draw starting at 12 does not, so it ends at 16. A batch
				// is never cut short, so with a count of 10 the last draw still renders samples 8
				// to 11.
				if (globalDrawingSettings.EnablePostMoveAccumulation && (CurrentAccumulationFrame + globalDrawingSettings.PostMoveAccumulationFramesPerDraw) < globalDrawingSettings.PostMoveAccumulationFrameCount)
				{
					StartTimerForAccumulatedRaster();
				}

				// The first sample of a sequence is drawn as Source and the later ones overlay it.
				// Only the last sample of the batch is presented.
				drawingContext.DrawingSettings.SuperSamplingOn = true;
				// The end of the batch is fixed before the loop, because the loop raises
				// CurrentAccumulationFrame.
				var max = CurrentAccumulationFrame + globalDrawingSettings.PostMoveAccumulationFramesPerDraw;
				while (CurrentAccumulationFrame < max)
				{
					// Task numbers are one-based against a total of count + 1; sample 3 with a
					// count of 16 gives task 4 of 17.
					using (progressState.CreateTask(CurrentAccumulationFrame + 1, globalDrawingSettings.PostMoveAccumulationFrameCount + 1))
					{
						drawingContext.AccumulationFrame = CurrentAccumulationFrame;
						drawingContext.AccumulationMode = CurrentAccumulationFrame == 0 ? AccumulationModes.Source : AccumulationModes.Overlay;
						drawingManager.DrawFrame(drawingContext, progressState, CurrentAccumulationFrame == max - 1);
					}
					CurrentAccumulationFrame++;
				}
			}

			// D3DImage requires the lock around AddDirtyRect; marking the whole back buffer dirty
			// makes WPF show the new frame.
			drawControl.D3DImage.Lock();
			drawControl.D3DImage.AddDirtyRect(new Int32Rect(0, 0, drawControl.D3DImage.PixelWidth, drawControl.D3DImage.PixelHeight));
			drawControl.D3DImage.Unlock();
		}

		/// <summary>
		/// Empty: the image is handed to WPF at the end of DoDrawing instead.
		/// </summary>
		public void DoDrawingPresentation()
		{
		}

		private ViewportProjectDrawingStrategy BuildRasterDisplayStrategy()
		{
			// The document context comes from the project drawing manager for the current draw
			// control; the method returns null when that context's parent is not an
			// IDeviceAdapterContext.
			var documentContext = projectDrawingManager.InitializeDocumentDrawingContextForDrawControl(drawControl);
			var frameContext = documentContext.Parent as IDeviceAdapterContext;
			if (frameContext == null)
				return null;

			return new ViewportProjectDrawingStrategy(documentContext.DocumentContextProvider,
				documentContext.CameraVisualization, documentContext.CameraUser,
				frameContext.DeviceContext.GlobalDrawingSettings, documentContext.LightUser,
				documentContext.SceneUser, documentContext.DecalUser, documentContext.DropTargetVisualizer,
				documentContext.ModelVisualization, documentContext.LightVisualization,
				documentContext.AnimationVisualizer, frameContext.ToolKit, documentContext.ModelSceneIDMapping,
				documentContext.ModelGroundShadowIDMapping, documentContext.PhysicsPathVisualizer,
				documentContext.CutPlaneVisualizer, documentContext.CutPlaneUser);
		}

		/// <summary>
		/// The timer is created once on this object's dispatcher and fires once per arming; the
		/// delay setting is in seconds and read again on every start.
		/// </summary>
		private void StartTimerForAccumulatedRaster()
		{
			if (timedAccumulationTimer == null)
			{
				timedAccumulationTimer = new DispatcherTimer(
						TimeSpan.FromMilliseconds(globalDrawingSettings.PostMoveAccumulationTimeDelay * 1000),
						DispatcherPriority.Background,
						DoAccumulatedRaster,
						Dispatcher);
			}

			// Stop then Start restarts the countdown, so each ordinary draw pushes the
			// accumulation back. Accumulation begins only once drawing has paused for the whole
			// delay, for example 500 ms for a setting of 0.5.
			timedAccumulationTimer.Stop();
			timedAccumulationTimer.Interval = TimeSpan.FromMilliseconds(globalDrawingSettings.PostMoveAccumulationTimeDelay * 1000);
			timedAccumulationTimer.Start();
		}

		private void DoAccumulatedRaster(object sender, EventArgs args)
		{
			// One-shot: the timer is stopped, and the flag is set for the draw this queues, which
			// DoDrawing then consumes.
			timedAccumulationTimer.Stop();
			NextRasterFrameUseAccumulation = true;
			frameQueueing.QueueFrameFor(this);
		}

		private void ProjectChanges_RefAdded(object sender, ReferenceAddedEventArgs e)
		{
			// Assets are acquired only for a data reference with a referent; a frame is queued in
			// every case.
			if (e.IsDataReference && e.Referent != null)
			{
				projectAssetAcquisitionManager.AcquireRelevantAssets(e.Referent, false, (IAssetAcquisitionStrategy)null, new DummyProgressState());
			}
			frameQueueing.QueueFrameFor(this);
		}

		private void QueueFrame(object sender, EventArgs e)
		{
			frameQueueing.QueueFrameFor(this);
		}
	}
}
