/*
 * Drives a WPF draw control that shows a rasterized view of the project, the latest renderer
 * output, or a timed blend of the two, picking one per frame from the user's display method and
 * the renderer's restart statistics. SetControlTarget registers the controller with the frame
 * queue. Project, animation, selection, editing and user-setting events feed back into frame
 * requests through QueueFrameFor. A DoDrawing call that passes its size and visibility checks aims
 * a frame context at the control's D3DImage, builds the drawing strategy for the current state,
 * and draws one frame or a batch of accumulation frames, then marks the image dirty. Raster frames
 * can arm a dispatcher timer that later asks for supersampled accumulation passes, while blending
 * re-queues itself until rendering takes over.
 */
namespace Daldarix.Raytrace.Drawing.Viewer.Drawing
{
	using System;
	using Daldarix.Common.Base.Diagnostics;
	using Daldarix.Common.DataModel.Currents;
	using Daldarix.Common.DataModel.DataModels;
	using Daldarix.Common.Graphics.Interfaces.Asset;
	using Daldarix.Common.Interfaces.Drawing;
	using Daldarix.Common.Interfaces.Framework;
	using Daldarix.Common.Interfaces.Progress;
	using Daldarix.Common.Interfaces.Selection;
	using Daldarix.Common.Interfaces.System;
	using Daldarix.Common.Interfaces.UI;
	using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
	using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
	using Daldarix.Raytrace.Drawing.Viewer.View;
	using Daldarix.UDrive.Drawing.Interfaces;
	using Daldarix.UDrive.ProjectDrawing.Controls;
	using Microsoft.Practices.ObjectBuilder;
	using Daldarix.UDrive.ProjectDrawing.DrawingStrategy;
	using Daldarix.UDrive.ProjectDrawing.Interfaces;
	using System.Windows.Threading;
	using System.Windows.Controls;
	using Daldarix.Common.Graphics.Material;
	using Daldarix.Common.Asset.Direct3DWrapper;
	using Daldarix.Common.DataModel.Interfaces;
	using Daldarix.Common.DataModel.Manage;
	using Daldarix.Common.DataModel.Project;
	using Daldarix.Common.DataModel.Selections;
	using System.Linq;
	using System.Windows;

	/// <summary>
	/// Deriving from DispatcherObject supplies the Dispatcher that the accumulation timer is bound
	/// to.
	/// </summary>
	public class RenderProjectDrawingController : DispatcherObject, IDrawController, IProjectViewDrawingControllerSettings, IBuilderAware
	{
		private readonly IRenderTargets renderTargets; // NOTE: render view must slightly separate rendering from other drawing, as rendering does not take place on drawing manager "background threaded loop" (with more than 1 rendering view, we'd expect both to be working at once).
		private readonly IDrawingManager drawingManager;
		private readonly IFrameQueueing frameQueueing;
		private readonly IProjectDrawingManager projectDrawingManager;
		private readonly IProjectCurrents projectCurrents;
		private readonly IProjectDocument projectDocument;
		private readonly IChanges changes;
		private readonly IAnimationChanges animationChanges;
		private readonly IGlobalDrawingSettings globalDrawingSettings;
		private readonly IStatistics _statistics;
		private readonly IRenderDrawingToolkit _renderDrawingToolkit;
		private static readonly ILog log = LogManager.GetLogger();
		private readonly IInterfaceEditingState interfaceEditingState;
		private readonly IUserSettings userSettings;
		/// <summary>
		/// Rewritten on every DoDrawing call that gets past the size checks, and read after the
		/// finally block to decide whether to queue another frame.
		/// </summary>
		private RenderDisplayState currentState = RenderDisplayState.Rastering;
		private readonly IProjectAssetAcquisitionManager projectAssetAcquisitionManager;
		private readonly IAnimationCurrents animationCurrents;
		private readonly IAnimationSelections animationSelections;
		private readonly IAnimationAssetAccessor animationAssetAccessor;
		private readonly IComposerProductSettings productSettings;
		/// <summary>
		/// FrameCount of the last renderer copy that was drawn, or -1 when none is recorded.
		/// Rendering and Blending compare against it to skip draws when the renderer has produced
		/// nothing new.
		/// </summary>
		private int staleFrameCount = -1;
		/// <summary>
		/// 1 means pure raster. Blending lowers it over time and Rendering sets it to 0. The
		/// blending strategy is handed 1 - blendCoeff, so that value grows from 0 toward 1 as the
		/// blend proceeds.
		/// </summary>
		private float blendCoeff = 1.0f;
		private IDrawControl drawControl;
		/// <summary>
		/// Set after the first draw that yields a device context, and cleared by the VRAM-cleaning
		/// handler. It gates the dirty-rect marking in DoDrawing and the one-time handler
		/// subscription.
		/// </summary>
		private bool d3DImageBackbufferInitialized;
		/// <summary>
		/// Remembers whether the previous selection held cut planes or decals, so deselecting them
		/// still forces one full update.
		/// </summary>
		private bool previouslyAnyObjectsVisibleWhenSelected;
		/// <summary>
		/// Created lazily by StartTimerForAccumulatedRaster and reused after that.
		/// </summary>
		private DispatcherTimer timedAccumulationTimer;
		/// <summary>
		/// Set in the constructor and not changed anywhere in this class, so the delayed second
		/// dirty mark always runs.
		/// </summary>
		private bool d3dImageHackEnabled;

		/// <summary>
		/// Reads the bounds of the attached control, so it needs SetControlTarget to have been
		/// given a control first. Assigning a value always throws.
		/// </summary>
		public Rect ViewportTarget { get { return drawControl.PixelBounds; } set { throw new NotSupportedException(); } }

		public IDrawControl DrawControl { get { return drawControl; } }

		/// <summary>
		/// True from the constructor. When false, DoDrawing returns before touching the control.
		/// </summary>
		public bool EnableDrawing { private get; set; }
		public IBaseDataModel DropTargetHighlight { private get; set; }
		public UserMaterial DropTargetHighlightMaterial { private get; set; }
		public TextureSet DropTargetHighlightMaterialTextures { private get; set; }

		/// <summary>
		/// Number of accumulation passes already drawn in the current run. Rendering, Blending and
		/// each fresh raster frame with post-move accumulation enabled reset it to 0.
		/// </summary>
		public int CurrentAccumulationFrame { get; set; }
		/// <summary>
		/// Read once and cleared by the next raster frame, which then draws a batch of accumulation
		/// passes instead of a single frame.
		/// </summary>
		public bool NextRasterFrameUseAccumulation { get; set; }

		/// <summary>
		/// Starts a new accumulation run from pass 0 on the next raster frame. It does not queue a
		/// frame itself.
		/// </summary>
		public void DoManualNextRasterAccum()
		{
			NextRasterFrameUseAccumulation = true;
			CurrentAccumulationFrame = 0;
		}

		public Guid DropTargetHighlightMaterialNodeGuid { private get; set; }

		public RenderProjectDrawingController(
			IDrawingManager drawingManager,
			IFrameQueueing frameQueueing,
			IProjectDrawingManager projectDrawingManager,
			IProjectCurrents projectCurrents,
			IRenderTargets renderTargets,
			IGlobalDrawingSettings globalDrawingSettings,
			IProjectDocument projectDocument,
			IChanges changes,
			IStatistics statistics,
			IRenderDrawingToolkit renderDrawingToolkit,
			IInterfaceEditingState interfaceEditingState,
			ISystemInfo systemInfo,
			IProjectAssetAcquisitionManager projectAssetAcquisitionManager,
			IUserSettings userSettings,
			IAnimationCurrents animationCurrents,
			IAnimationSelections animationSelections,
			IAnimationAssetAccessor animationAssetAccessor,
			IAnimationChanges animationChanges,
			IComposerProductSettings productSettings
			)
		{
			this.renderTargets = renderTargets;
			this.userSettings = userSettings;
			this.productSettings = productSettings;
			this.animationChanges = animationChanges;
			this.animationAssetAccessor = animationAssetAccessor;
			this.animationSelections = animationSelections;
			this.animationCurrents = animationCurrents;
			this.projectAssetAcquisitionManager = projectAssetAcquisitionManager;
			this.interfaceEditingState = interfaceEditingState;
			this._renderDrawingToolkit = renderDrawingToolkit;
			this._statistics = statistics;

			this.projectDocument = projectDocument;
			this.changes = changes;
			this.projectCurrents = projectCurrents;
			this.projectDrawingManager = projectDrawingManager;
			this.frameQueueing = frameQueueing;
			this.drawingManager = drawingManager;
			this.globalDrawingSettings = globalDrawingSettings;
			// These two global settings are forced off every time a controller is constructed.
			globalDrawingSettings.EnableBandingRemovalNoise = false;
			globalDrawingSettings.EnableImageMemoryConservationMode = false;
			EnableDrawing = true;
			d3dImageHackEnabled = true;
		}

		/// <summary>
		/// Subscribes to document and settings events. OnTearingDown removes the same handlers, and
		/// a second call without teardown would add them again.
		/// </summary>
		public void OnBuiltUp(string id)
		{
			ListenToProjectDocumentChanges();
			userSettings.PropertyChanged += UserSettingsPropertyChanged;
		}

		public void OnTearingDown()
		{
			StopListeningToProjectDocumentChanges();
			userSettings.PropertyChanged -= UserSettingsPropertyChanged;
		}

		/// <summary>
		/// Passing null unregisters while the old control is still stored, because unregistering
		/// hands over drawControl, and only then clears it. A non-null target is stored and then
		/// registered, but registration is skipped if this controller is already present, so
		/// switching controls without a null first keeps the old registration.
		/// </summary>
		public void SetControlTarget(IDrawControl target)
		{
			if (target == null)
			{
				DetachFromFrameQueueing();
				drawControl = target;
				return;
			}

			drawControl = target;

			AttachToFrameQueueing();
		}

		public void DoDrawing(QueueFrameType queuedFrameType, int framecount, bool doPresent, IProgressState progressState)
		{
			if (!EnableDrawing)
			{
				return;
			}

			// A control must already be attached: this dereferences drawControl without a null
			// check.
			if (drawControl.PixelWidth <= 0 || drawControl.PixelHeight <= 0 || !drawControl.IsVisible)
			{
				Console.Out.WriteLine("Zero-sized or hidden control. Ignoring draw.");
				return;
			}

			// While the interface reports editing, the frame is marked as not final.
			var drawingContext = new BaseFrameContext
			{
				FinalDraw = !interfaceEditingState.IsEditing
			};
			drawingContext.DrawIntoD3DImage(drawControl.D3DImage, drawControl.PixelResolution);

			// The renderer's copied output is read once here. Every branch below works on this
			// snapshot.
			var copied = renderTargets.NormalModeCopy;

			if (userSettings.DisplayMethod == DisplayMethodEnum.Rastering)
			{
				currentState = RenderDisplayState.Rastering;
			}
			else if (userSettings.DisplayMethod == DisplayMethodEnum.AccumulatingOnly)
			{
				currentState = RenderDisplayState.Rendering;

				// Before the first frame after a restart there is nothing to accumulate, so the
				// method returns before the try block and leaves the D3DImage unmarked.
				if (_statistics.FrameSinceLastRestart == 0)
				{
					return;
				}
			}
			else
			{
				// Seconds since the renderer last restarted. Blend start and end times are
				// compared against this value.
				var elapsed = (DateTime.Now - _statistics.TimeOfLastRestart).TotalSeconds;

				// The && binds tighter than the ||. Example: with a blend start time of 1, an end
				// time of 3 and 5 frames since restart, an elapsed time of 3.5 gives Rendering,
				// while 2 falls through to Blending. A render layer that does not accumulate
				// switches to Rendering as soon as one frame exists.
				if (elapsed > userSettings.DisplayBlendEndTime && _statistics.FrameSinceLastRestart > 1
					|| (!RenderDriver.IsAccumulatingRenderLayer(userSettings.RenderLayer) && _statistics.FrameSinceLastRestart > 0))
				{
					currentState = RenderDisplayState.Rendering;
					blendCoeff = 0f;
				}

				else if (elapsed > userSettings.DisplayBlendStartTime && _statistics.FrameSinceLastRestart > 1)
				{
					currentState = RenderDisplayState.Blending;
					// With start 1, end 3 and elapsed 2, this gives 1 - (2 - 1) / (3 - 1) = 0.5.
					blendCoeff = 1.0f - (float)(elapsed - userSettings.DisplayBlendStartTime) / (userSettings.DisplayBlendEndTime - userSettings.DisplayBlendStartTime);
				}
				else
				{
					// Rastering covers time before the blend start and any moment with fewer than
					// two frames since restart.
					currentState = RenderDisplayState.Rastering;
				}
			}

			try
			{
				var useNextAccumulations = false;

				if (currentState == RenderDisplayState.Rendering)
				{
					// Showing renderer output stops any pending accumulation timer and abandons
					// the current accumulation run.
					CancelDelayedAccumulatedRaster();
					CurrentAccumulationFrame = 0;

					// Returning inside try still runs the finally block, so the existing image is
					// marked dirty again without a new draw.
					if (copied == null || copied.FrameCount < 0)
					{
						return;
					}

					// An unchanged renderer frame is redrawn only when a full update was forced,
					// for example after a selection change involving cut planes or decals.
					if (copied.FrameCount == staleFrameCount && queuedFrameType != QueueFrameType.ForceFullUpdate)
					{
						return;
					}

					drawingContext.DrawingSettings.EnableWhiteBalance = false;
					drawingContext.DrawingSettings.ShowWorldAxes = false;

					// Cleared before the strategy is built. If building or initializing throws,
					// the next call retries instead of treating this frame as already drawn.
					staleFrameCount = -1;

					// Now at this point, we have the latest rendered texture (from the source buffer)

					var renderDisplayDrawingStrategy = BuildRenderDisplayDrawingStrategy();
					renderDisplayDrawingStrategy.FrameType = queuedFrameType;
					renderDisplayDrawingStrategy.AssignRenderTargets(renderTargets);
					renderDisplayDrawingStrategy.Initialize(animationCurrents, animationSelections, animationAssetAccessor);
					drawingContext.DrawingStrategy = renderDisplayDrawingStrategy;

					if (copied != null) // weird, always true
					{
						staleFrameCount = copied.FrameCount;
					}
				}
				else if (currentState == RenderDisplayState.Blending)
				{
					CancelDelayedAccumulatedRaster();
					CurrentAccumulationFrame = 0;

					// Unlike Rendering, Blending skips an unchanged renderer frame even when a
					// full update was forced.
					if (copied == null || copied.FrameCount < 0 || copied.FrameCount == staleFrameCount)
					{
						return;
					}

					drawingContext.DrawingSettings.EnableWhiteBalance = false;
					drawingContext.DrawingSettings.ShowWorldAxes = false;

					// Assets for the current project state are acquired synchronously before the
					// blend is drawn, with progress discarded.
					LoadAssetsFromCurrents(new DummyProgressState());
					staleFrameCount = -1;

					var drawingStrategy = BuildRenderBlendingDisplayStrategy();
					drawingStrategy.FrameType = queuedFrameType;
					drawingStrategy.AssignRenderTextures(renderTargets, 1.0f - blendCoeff);
					drawingStrategy.Initialize(animationCurrents, animationSelections, animationAssetAccessor);
					drawingContext.DrawingStrategy = drawingStrategy;

					drawingContext.DrawingSettings.ShowCameras = productSettings.FeatureSettings.SupportsAnimation;
					drawingContext.DrawingSettings.ShowLights = productSettings.FeatureSettings.SupportsAnimation;
					drawingContext.DrawingSettings.ShowAnimationPath = productSettings.FeatureSettings.SupportsAnimation;

					if (copied != null)
					{
						staleFrameCount = copied.FrameCount;
					}
				}
				else
				{
					// The raster path turns white balance on, which both renderer paths turn off.
					drawingContext.DrawingSettings.EnableWhiteBalance = true;
					LoadAssetsFromCurrents(new DummyProgressState());

					var viewportProjectDrawingStrategy = BuildRasterDisplayStrategy();
					viewportProjectDrawingStrategy.FrameType = queuedFrameType;
					viewportProjectDrawingStrategy.Initialize(animationCurrents, animationSelections, animationAssetAccessor);
					drawingContext.DrawingStrategy = viewportProjectDrawingStrategy;

					drawingContext.DrawingSettings.ShowCameras = productSettings.FeatureSettings.SupportsAnimation;
					drawingContext.DrawingSettings.ShowLights = productSettings.FeatureSettings.SupportsAnimation;
					drawingContext.DrawingSettings.ShowAnimationPath = productSettings.FeatureSettings.SupportsAnimation;
					drawingContext.DrawingSettings.ShowPhysicsPath = productSettings.FeatureSettings.SupportsPhysics;

					// The raster path also records the renderer frame count. After switching back
					// to Rendering, that same renderer frame is not redrawn unless forced.
					if (copied != null)
					{
						staleFrameCount = copied.FrameCount;
					}

					_statistics.RasterFrameDrawn();

					// The flag is consumed here, so a single accumulation request affects only one
					// raster draw.
					useNextAccumulations = NextRasterFrameUseAccumulation;
					NextRasterFrameUseAccumulation = false;

					// For an ordinary raster frame, enabling post-move accumulation resets the run
					// and restarts the timer. Accumulation therefore begins only after the view
					// has stayed unchanged for the configured delay.
					if (!useNextAccumulations)
					{
						if (globalDrawingSettings.EnablePostMoveAccumulation)
						{
							CurrentAccumulationFrame = 0;
							StartTimerForAccumulatedRaster();
						}
					}
					else if (globalDrawingSettings.EnablePostMoveAccumulation && (CurrentAccumulationFrame + globalDrawingSettings.PostMoveAccumulationFramesPerDraw) < globalDrawingSettings.PostMoveAccumulationFrameCount)
					{
						// Re-arms the timer only while another full batch still fits. Example:
						// with 4 passes per draw and 16 passes in total, a run at pass 8 re-arms
						// because 8 + 4 < 16, while a run at pass 12 draws passes 12 to 15 as the
						// last batch.
						StartTimerForAccumulatedRaster();
					}
				}

				if (!useNextAccumulations)
				{
					// Frames that are not accumulating are drawn as a single pass.
					drawingManager.DrawFrame(drawingContext, progressState);
				}
				else
				{
					drawingContext.DrawingSettings.SuperSamplingOn = true;
					// One batch covers PostMoveAccumulationFramesPerDraw passes, counted on from
					// wherever the previous batch stopped.
					var max = CurrentAccumulationFrame + globalDrawingSettings.PostMoveAccumulationFramesPerDraw;

					while (CurrentAccumulationFrame < max)
					{
						// Progress tasks are numbered from 1, out of the total pass count plus 1.
						using (progressState.CreateTask(CurrentAccumulationFrame + 1, globalDrawingSettings.PostMoveAccumulationFrameCount + 1))
						{
							drawingContext.AccumulationFrame = CurrentAccumulationFrame;
							// The first pass of a run is drawn as the source and later passes
							// overlay it. The last argument is true only for the final pass of
							// this batch.
							drawingContext.AccumulationMode = CurrentAccumulationFrame == 0 ? AccumulationModes.Source : AccumulationModes.Overlay;
							drawingManager.DrawFrame(drawingContext, progressState, CurrentAccumulationFrame == max - 1);
						}
						CurrentAccumulationFrame++;
					}
				}

				// Hooks VRAM cleaning once, after the first draw that produced a device context.
				if (!d3DImageBackbufferInitialized && drawingContext.DeviceContext != null)
				{
					drawingContext.DeviceContext.CleaningVram += DeviceContextCleaningVram;
					d3DImageBackbufferInitialized = true;
				}
			}
			finally
			{
				// Marks the whole D3DImage dirty only after a draw has produced a backbuffer.
				// Otherwise WPF is not asked to show an image that was never drawn. Unlock pairs
				// with the Lock below, so an image that was never locked is not unlocked.
				if (d3DImageBackbufferInitialized)
				{
					drawControl.D3DImage.Lock();
					drawControl.D3DImage.AddDirtyRect(new Int32Rect(0, 0, drawControl.D3DImage.PixelWidth,
																																		drawControl.D3DImage.PixelHeight));
					if (d3dImageHackEnabled)
					{
						// Schedules a second dirty mark on a later dispatcher tick. See the notes
						// above DelayInvokeAnotherAddDirtyRectHack.
						DelayInvokeAnotherAddDirtyRectHack();
					}
					drawControl.D3DImage.Unlock();
				}
			}

			// Blending keeps queuing frames so that the blend weight follows the clock. The early
			// returns inside try skip this.
			if (currentState == RenderDisplayState.Blending)
			{
				frameQueueing.QueueFrameFor(this);
			}
		}

		/// <summary>
		/// The delay setting is in seconds and is converted to milliseconds. The timer is stopped
		/// before it is started again, so each call restarts the countdown from now.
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

			CancelDelayedAccumulatedRaster();
			timedAccumulationTimer.Interval = TimeSpan.FromMilliseconds(globalDrawingSettings.PostMoveAccumulationTimeDelay * 1000);
			timedAccumulationTimer.Start();
		}

		/// <summary>
		/// Acts as a one-shot: it stops the timer, then asks for a frame whose raster path consumes
		/// the accumulation flag.
		/// </summary>
		private void DoAccumulatedRaster(object sender, EventArgs args)
		{
			timedAccumulationTimer.Stop();
			NextRasterFrameUseAccumulation = true;
			frameQueueing.QueueFrameFor(this);
		}

		/// <summary>
		/// Does nothing if the timer was never created or is not running.
		/// </summary>
		private void CancelDelayedAccumulatedRaster()
		{
			if (timedAccumulationTimer != null && timedAccumulationTimer.IsEnabled)
			{
				timedAccumulationTimer.Stop();
			}
		}

		/// <summary>
		/// Each strategy builder asks the project drawing manager for a document context for the
		/// current control. It returns null when that context's parent is not an
		/// IDeviceAdapterContext.
		/// </summary>
		private ViewportProjectDrawingStrategy BuildRasterDisplayStrategy()
		{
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
		/// Takes the same context parts as the render-only builder, plus animation, physics-path
		/// and post-processing parts.
		/// </summary>
		private RenderBlendingDisplayDrawingStrategy BuildRenderBlendingDisplayStrategy()
		{
			var documentContext = projectDrawingManager.InitializeDocumentDrawingContextForDrawControl(drawControl);
			var frameContext = documentContext.Parent as IDeviceAdapterContext;
			if (frameContext == null)
				return null;

			return new RenderBlendingDisplayDrawingStrategy(documentContext.DocumentContextProvider,
				documentContext.SceneUser, documentContext.LightUser,
				documentContext.ModelVisualization, documentContext.ModelSceneIDMapping,
				documentContext.ModelGroundShadowIDMapping, frameContext.ToolKit,
				documentContext.LightVisualization, documentContext.CameraUser,
				frameContext.DeviceContext.GlobalDrawingSettings, documentContext.CameraVisualization,
				documentContext.BackgroundUser, _renderDrawingToolkit, documentContext.DecalUser,
				documentContext.AnimationVisualizer, documentContext.PhysicsPathVisualizer, frameContext.PostProcessingPassGenerator,
				documentContext.CutPlaneUser, documentContext.CutPlaneVisualizer);
		}

		private RenderDisplayDrawingStrategy BuildRenderDisplayDrawingStrategy()
		{
			var documentContext = projectDrawingManager.InitializeDocumentDrawingContextForDrawControl(drawControl);
			var frameContext = documentContext.Parent as IDeviceAdapterContext;
			if (frameContext == null)
				return null;

			return new RenderDisplayDrawingStrategy(documentContext.DocumentContextProvider,
				documentContext.SceneUser, documentContext.LightUser,
				documentContext.ModelVisualization, documentContext.ModelSceneIDMapping,
				documentContext.ModelGroundShadowIDMapping, frameContext.ToolKit,
				documentContext.LightVisualization, documentContext.CameraUser,
				frameContext.DeviceContext.GlobalDrawingSettings, documentContext.CameraVisualization,
				documentContext.BackgroundUser, _renderDrawingToolkit, documentContext.DecalUser,
				documentContext.CutPlaneVisualizer, documentContext.CutPlaneUser);
		}

		/// <summary>
		/// After swap chains or render-target data are cleaned, dirty marking stops until a later
		/// draw resubscribes. Unsubscribing here keeps that resubscription from adding a second
		/// handler.
		/// </summary>
		private void DeviceContextCleaningVram(object sender, CleaningVramEventArgs e)
		{
			if (e.CleanSwapChains || e.CleanRenderTargetData)
			{
				d3DImageBackbufferInitialized = false;
				var deviceContext = sender as IDeviceContext;
				if (deviceContext != null)
				{
					deviceContext.CleaningVram -= DeviceContextCleaningVram;
				}
			}
		}

		/// <summary>
		/// Acquires assets for the project's current state, not for one referent.
		/// </summary>
		private void LoadAssetsFromCurrents(IProgressState progressState)
		{
			projectAssetAcquisitionManager.AcquireRelevantAssets(projectCurrents, false, progressState);
		}

		/// <summary>
		/// Has no body: presentation happens through the D3DImage dirty marking at the end of
		/// DoDrawing.
		/// </summary>
		public void DoDrawingPresentation()
		{
		}


		#region Attach/Detach

		/// <summary>
		/// Does nothing when there is no frame queue or when this controller is already registered.
		/// </summary>
		private void AttachToFrameQueueing()
		{
			if (frameQueueing == null)
			{
				return;
			}

			if (frameQueueing.IsDrawControllerPresent(this))
			{
				return;
			}

			frameQueueing.RegisterDrawController(this, drawControl);
		}

		/// <summary>
		/// Unregisters only a controller that the queue reports as present.
		/// </summary>
		private void DetachFromFrameQueueing()
		{
			if (frameQueueing != null && frameQueueing.IsDrawControllerPresent(this))
			{
				frameQueueing.UnregisterDrawController(this, drawControl);
			}
		}

		private void QueueFrame(object sender, EventArgs e)
		{
			frameQueueing.QueueFrameFor(this);
		}

		/// <summary>
		/// Example: selecting a decal forces a full update. Clearing that selection forces one more
		/// full update because of the remembered flag, and the next change after that queues a
		/// default frame.
		/// </summary>
		private void SelectionChanged_QueueFrame(object sender, EventArgs e)
		{
			var anySelectOutlined = animationSelections.Any(d => d is ICutPlaneDataModel || d is IDecalDataModel);
			var needFullUpdate = anySelectOutlined || previouslyAnyObjectsVisibleWhenSelected;
			previouslyAnyObjectsVisibleWhenSelected = anySelectOutlined;
			frameQueueing.QueueFrameFor(this, needFullUpdate ? QueueFrameType.ForceFullUpdate : QueueFrameType.Default);
		}

		#region ViewChangerController  

		/// <summary>
		/// Every project, animation, selection and editing event subscribed here only queues a
		/// frame for this controller, and added data references also acquire assets.
		/// </summary>
		private void ListenToProjectDocumentChanges()
		{
			projectCurrents.CurrentsChanged += QueueFrame;
			projectDocument.Initialized += QueueFrame;

			changes.ReferenceAdded += ProjectChanges_RefAdded;
			changes.ReferenceRemoved += ProjectChanges_RefRemoved;

			//// out of control changes
			changes.PropertyChanged += ChangesPropertyChanged;

			animationChanges.ReferenceAdded += Changes_RefAddedRemoved;
			animationChanges.ReferenceRemoved += Changes_RefAddedRemoved;

			//// out of control changes
			animationChanges.PropertyChanged += ChangesPropertyChanged;

			//  out of control changes
			animationSelections.SelectionChanged += SelectionChanged_QueueFrame;

			//// out of control changes
			interfaceEditingState.PropertyChanged += InterfaceEditingStatePropertyChanged;
		}

		/// <summary>
		/// Removes exactly the handlers that ListenToProjectDocumentChanges added.
		/// </summary>
		private void StopListeningToProjectDocumentChanges()
		{
			projectCurrents.CurrentsChanged -= QueueFrame;
			projectDocument.Initialized -= QueueFrame;

			changes.ReferenceAdded -= ProjectChanges_RefAdded;
			changes.ReferenceRemoved -= ProjectChanges_RefRemoved;

			//// out of control changes
			changes.PropertyChanged -= ChangesPropertyChanged;

			animationChanges.ReferenceAdded -= Changes_RefAddedRemoved;
			animationChanges.ReferenceRemoved -= Changes_RefAddedRemoved;

			//// out of control changes
			animationChanges.PropertyChanged -= ChangesPropertyChanged;

			//  out of control changes
			animationSelections.SelectionChanged -= SelectionChanged_QueueFrame;

			//// out of control changes
			interfaceEditingState.PropertyChanged -= InterfaceEditingStatePropertyChanged;
		}

		#endregion

		#region ProjectChanges

		/// <summary>
		/// Newly added data references have their assets acquired synchronously before the frame is
		/// queued.
		/// </summary>
		private void ProjectChanges_RefAdded(object sender, ReferenceAddedEventArgs e)
		{
			if (e.IsDataReference && e.Referent != null)
			{
				projectAssetAcquisitionManager.AcquireRelevantAssets(e.Referent, false, (IAssetAcquisitionStrategy)null, new DummyProgressState());
			}
			frameQueueing.QueueFrameFor(this);
		}

		private void ProjectChanges_RefRemoved(object sender, ReferenceRemovedEventArgs e)
		{
			frameQueueing.QueueFrameFor(this);
		}

		private void Changes_RefAddedRemoved(object sender, EventArgs e)
		{
			frameQueueing.QueueFrameFor(this);
		}

		private void ChangesPropertyChanged(object sender, DataModelPropertyChangedEventArgs e)
		{
			frameQueueing.QueueFrameFor(this);
		}

		#endregion

		#region Interface Events

		private void InterfaceEditingStatePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			frameQueueing.QueueFrameFor(this);
		}

		#endregion

		/// <summary>
		/// Only a change of display method queues a frame. Other user-setting changes are picked up
		/// on the next draw.
		/// </summary>
		private void UserSettingsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(IUserSettings.DisplayMethod))
			{
				frameQueueing.QueueFrameFor(this);
			}
		}
		#endregion

		#region D3DImage black image hack
		// Occasionally, when we tell the D3DImage image buffer to become dirty (because we lock, draw, add dirty rect, unlock, 
		// and then present the window) there will be a blank buffer presented the next Dispatcher tick.
		// The only way to avoid this is to have something else add a dirty rect on the D3DImage shortly after (another timer tick or 2).
		// This effect is fairly obvious and visible when creating multiple project drawing windows (Shape Library, Catalog, etc) as 
		// most of the time, the D3DImage background was the obvious color of the window drawn in the dot projects catalog windows, for example).
		// Another thing that seemed to help the issue was always drawing into all back buffers (could've missed a dirty rect causing
		// a black screen)

		private void DelayInvokeAnotherAddDirtyRectHack()
		{
			// A zero-interval Background-priority timer fires once on a later tick and then stops
			// itself. The handler checks the control again because it may have been cleared in the
			// meantime.
			var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher.CurrentDispatcher)
			{
				Interval = TimeSpan.Zero
			};

			timer.Tick += (sender, args) =>
			{
				if (drawControl != null && drawControl.D3DImage != null)
				{
					drawControl.D3DImage.Lock();
					drawControl.D3DImage.AddDirtyRect(new Int32Rect(0, 0, drawControl.D3DImage.PixelWidth, drawControl.D3DImage.PixelHeight));
					drawControl.D3DImage.Unlock();
				}
				timer.Stop();
			};

			timer.Start();
		}

		#endregion
	}
}
