/*
 * Builds the draw lists that put a finished render onto the viewport. The single world pass copies
 * or reprojects render-target textures onto a screen quad, chosen by the current camera's stereo
 * mode and projection, then adds the camera, selected cut planes, registered extensions and an
 * optional watermark. A selection pass redraws each selected object with a pick target and a
 * selection color from the global drawing settings. AssignRenderTargets and DocumentInitialized
 * must both run before the world pass is built, since it uses the render targets and the extension
 * manager directly. The remaining pass builders add nothing.
 */
using System;
using System.Linq;
using Daldarix.Common.Asset.Asset;
using Daldarix.Common.Asset.Direct3DWrapper;
using Daldarix.Common.Base.GeometryMath;
using Daldarix.Common.Base.Maths;
using Daldarix.Common.Base.Types;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.DataModel.Manage;
using Daldarix.Common.Graphics.Direct3DWrapper;
using Daldarix.Common.Graphics.Material;
using Daldarix.Common.Graphics.Material.MaterialDescription;
using Daldarix.Common.Image;
using Daldarix.Common.Interfaces.Asset;
using Daldarix.Common.Interfaces.Draw;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.UDrive.Drawing.Base;
using Daldarix.UDrive.Drawing.Context;
using Daldarix.UDrive.Drawing.Interfaces;
using Daldarix.UDrive.Drawing.Low;
using Daldarix.UDrive.Drawing.Manage;
using Daldarix.UDrive.Drawing.Pass;
using Daldarix.UDrive.ProjectDrawing.DrawingStrategy.AProjectDrawingStrategy;
using Daldarix.UDrive.ProjectDrawing.DrawingStrategy.StrategyComponents;
using Daldarix.UDrive.ProjectDrawing.Interfaces;
using Interfaces.Viewer;
using Color4 = Daldarix.Common.Base.Types.Color4;

namespace Daldarix.Raytrace.Drawing.Viewer.Drawing
{
	public class RenderDisplayDrawingStrategy : AProjectDrawingStrategy, IRenderDisplayDrawingStrategy
	{
		private readonly IToolKit toolkit;
		private readonly LightVisualization lightVisualization;
		private readonly CameraUser cameraUser;
		private readonly IGlobalDrawingSettings globalDrawingSettings;
		private readonly CameraVisualization cameraVisualization;
		private readonly BackgroundUser backgroundUser;
		private readonly IRenderDrawingToolkit _renderDrawingToolkit;
		private readonly DecalUser decalUser;
		private readonly CutPlaneVisualizer cutPlaneVisualizer;
		/// <summary>
		/// Filled from the document context in DocumentInitialized, as is selectingMode; both stay
		/// null until then.
		/// </summary>
		private IViewportDrawingExtensionManager extensionManager;
		/// <summary>
		/// Supplied from outside through AssignRenderTargets; its canvases and layers hold the
		/// textures the world pass puts on screen.
		/// </summary>
		private IRenderTargets renderTextures;
		private ISelectingMode selectingMode;

		public RenderDisplayDrawingStrategy(IProjectDocumentContextProvider documentContextProvider, SceneUser sceneUser, LightUser lightUser, ModelVisualization modelVisualization, ModelSceneIDMapping modelSceneIDMapping, ModelGroundShadowIDMapping modelGroundShadowIDMapping, IToolKit toolkit, LightVisualization lightVisualization, CameraUser cameraUser, IGlobalDrawingSettings globalDrawingSettings, CameraVisualization cameraVisualization, BackgroundUser backgroundUser, IRenderDrawingToolkit renderDrawingToolkit, DecalUser decalUser, CutPlaneVisualizer cutPlaneVisualizer, CutPlaneUser cutPlaneUser) : base(documentContextProvider, sceneUser, lightUser, modelVisualization, modelSceneIDMapping, modelGroundShadowIDMapping, cutPlaneUser)
		{
			this.toolkit = toolkit;
			this.decalUser = decalUser;
			this.cutPlaneVisualizer = cutPlaneVisualizer;
			_renderDrawingToolkit = renderDrawingToolkit;
			this.backgroundUser = backgroundUser;
			this.cameraVisualization = cameraVisualization;
			this.globalDrawingSettings = globalDrawingSettings;
			this.cameraUser = cameraUser;
			this.lightVisualization = lightVisualization;

			// Both flags start enabled. BuildWorldPassData forces mono output when stereo is off
			// and falls back to the Copy filter when spherical projection is off.
			EnableStereoVisualization = true;
			EnableSphericalPerspectiveProjection = true;
		}

		protected override void DocumentInitialized()
		{
			extensionManager = DocumentContext.GetService<IViewportDrawingExtensionManager>();
			selectingMode = DocumentContext.GetService<ISelectingMode>();
		}

		public void AssignRenderTargets(IRenderTargets renderTargets)
		{
			renderTextures = renderTargets;
		}

		/// <summary>
		/// One world pass only, so BuildWorldPassData ignores its worldPassIndex argument.
		/// </summary>
		public override int GetWorldPassCount()
		{
			return 1;
		}

		public override void BuildWorldPassData(IDrawingPass pass, int worldPassIndex)
		{
			// A fixed clear color is set first and is replaced just below whenever a current
			// background exists. Depth is cleared as well.
			pass.DrawingTarget.ClearColor = new Daldarix.Common.Base.Types.Color4(0.0f, 1.0f, 0.0f, 0.0f);
			pass.DrawingTarget.EnableClearColor = true;
			pass.DrawingTarget.EnableClearDepth = true;

			var backdrop = pass.DrawingTarget;

			// Make sure we have a color to clear to
			if (SimpleCurrents.CurrentBackground != null)
			{
				// The background color is used with its alpha forced to 0.
				backdrop.ClearColor = SimpleCurrents.CurrentBackground.BackgroundColor.WithAlpha(0).ToColor4();
			}

			// Add with One/Zero for both color and alpha makes each quad's output overwrite the
			// target instead of blending with what is already there.
			var passState = new DrawState
			{
				AlphaBlendOperation = BlendOperation.Add,
				AlphaSourceBlend = Blend.One,
				AlphaDestinationBlend = Blend.Zero,
				BlendOperation = BlendOperation.Add,
				SourceBlend = Blend.One,
				DestinationBlend = Blend.Zero
			};

			// The camera's stereo mode is used unless stereo visualization is disabled, which
			// collapses it to Mono.
			var stereoMode = SimpleCurrents.CurrentCamera.StereoMode;
			if (!EnableStereoVisualization)
			{
				stereoMode = CameraStereoTypes.Mono;
			}

			var mat = new PostProcessMaterial();

			// PlanarReprojection is used only when the camera is spherical, spherical projection
			// is enabled and PreviewProjectedImage is set. Every other case uses Copy.
			if (SimpleCurrents.CurrentCamera.CameraType == CameraTypes.Spherical
				&& EnableSphericalPerspectiveProjection)
			{
				if (SimpleCurrents.CurrentCamera.PreviewProjectedImage)
				{
					mat.PostProcessFilter = PostProcessFilterEnum.PlanarReprojection;

					// The frustum takes the camera's aspect ratio as x over y, so 16 by 9 gives
					// about 1.78. It is then forced to an unshifted, uncropped perspective with a
					// 70 degree vertical field of view, whatever the camera's own settings are.
					var frustum = CameraHelpers.GenerateFrustum(SimpleCurrents.CurrentCamera,
						SimpleCurrents.CurrentCamera.AspectRatio.x / SimpleCurrents.CurrentCamera.AspectRatio.y,
						0.001f, 100000f);
					frustum.CameraType = CameraTypes.Perspective;
					frustum.ShiftCenter = Float2.Origin;
					frustum.ShiftCrop = new Float2(1, 1);
					frustum.PerspectiveVFov = MathHelpers.DegreesToRadians(70);

					// The spherical orientation is orthonormal, so InvertOrthonormal gives its
					// inverse. Only its 3x3 part rotates the corner ray directions, because
					// translation does not apply to directions. Corners (-1,1), (1,1), (-1,-1) and
					// (1,-1) become ViewVector00, 10, 01 and 11.
					var inverseOrientation = Matrix34.InvertOrthonormal(
						SimpleCurrents.CurrentCamera.SphericalCameraOrientation.ToMatrix34(Float3.Origin));
					mat.ViewVector00 = inverseOrientation.Transform3x3(frustum.CalculateRay(new Float2(-1, 1)).Direction);
					mat.ViewVector10 = inverseOrientation.Transform3x3(frustum.CalculateRay(new Float2(1, 1)).Direction);
					mat.ViewVector01 = inverseOrientation.Transform3x3(frustum.CalculateRay(new Float2(-1, -1)).Direction);
					mat.ViewVector11 = inverseOrientation.Transform3x3(frustum.CalculateRay(new Float2(1, -1)).Direction);
				}
				else
				{
					mat.PostProcessFilter = PostProcessFilterEnum.Copy;
				}
			}
			else
			{
				mat.PostProcessFilter = PostProcessFilterEnum.Copy;
			}

			// Canvas 1 is used only when there is more than one canvas, toon is enabled on the
			// normal-mode target and canvas 1 is Hilt. For example, two canvases with toon on and
			// canvas 1 Hilt gives index 1; any other combination gives 0.
			int mainCanvasIndex = (renderTextures.CanvasCount > 1
				&& renderTextures.NormalModeTarget.ToonEnabled
				&& renderTextures.NormalModeTarget.Canvas(1) == RenderCanvasTypes.Hilt)
					? 1 : 0;

			switch (stereoMode)
			{
				case CameraStereoTypes.Mono:
					// In every stereo mode nothing is drawn until layer 0 of the main canvas has
					// an initialized buffer.
					if (renderTextures.GetTextureAsset(mainCanvasIndex, 0).BufferIsInitialized())
					{
						mat.PostProcessMap = renderTextures.GetTextureAsset(mainCanvasIndex, 0);
						pass.DrawList.AddDrawable(mat, toolkit.ScreenQuad, Matrix34.Identity, null,
							new TextureUsageSet(), false, Guid.Empty, Guid.Empty, passState,
							DrawableSubListCategories.RenderDisplay);
					}
					break;
				case CameraStereoTypes.Stereo:
					if (renderTextures.GetTextureAsset(mainCanvasIndex, 0).BufferIsInitialized())
					{
						// Cloning gives each half its own PostProcessMap while it keeps the shared
						// filter and view vectors.
						var matTop = mat.Clone() as PostProcessMaterial;
						matTop.PostProcessMap = renderTextures.GetTextureAsset(mainCanvasIndex, 0);
						// Halves the quad's height and shifts it by -0.5 in y. A quad spanning -1
						// to 1 then covers -1 to 0.
						Matrix34 XformTop = new Matrix34(
							1, 0, 0,
							0, 0.5f, 0,
							0, 0, 1,
							0, -0.5f, 0);
						pass.DrawList.AddDrawable(matTop, toolkit.ScreenQuad, XformTop, null, new TextureUsageSet(),
							false, Guid.Empty, Guid.Empty, passState, DrawableSubListCategories.RenderDisplay);

						// Layer 1 is drawn only when it exists and is initialized. Otherwise only
						// the layer 0 half is drawn and the other half keeps the clear color.
						if (renderTextures.LayerCount(mainCanvasIndex) > 1 &&
							renderTextures.GetTextureAsset(mainCanvasIndex, 1).BufferIsInitialized())
						{
							var matBottom = mat.Clone() as PostProcessMaterial;
							matBottom.PostProcessMap = renderTextures.GetTextureAsset(mainCanvasIndex, 1);
							// Same halving with a +0.5 shift, so a quad spanning -1 to 1 covers 0
							// to 1.
							Matrix34 XformBottom = new Matrix34(
								1, 0, 0,
								0, 0.5f, 0,
								0, 0, 1,
								0, 0.5f, 0);
							pass.DrawList.AddDrawable(matBottom, toolkit.ScreenQuad, XformBottom, null,
								new TextureUsageSet(), false, Guid.Empty, Guid.Empty, passState,
								DrawableSubListCategories.RenderDisplay);
						}
					}
					break;
				// Layer 1 is used as the map and layer 0 as the luminance input on a single
				// full-screen quad.
				case CameraStereoTypes.StereoBlackDiff:
					if (renderTextures.GetTextureAsset(mainCanvasIndex, 0).BufferIsInitialized())
					{
						var differenceTexture = renderTextures.GetTextureAsset(mainCanvasIndex, 1);
						var luminanceTexture = renderTextures.GetTextureAsset(mainCanvasIndex, 0);

						if (renderTextures.LayerCount(mainCanvasIndex) > 1 &&
							differenceTexture != null && differenceTexture.BufferIsInitialized())
						{
							var matStitch = mat.Clone() as PostProcessMaterial;
							// Swaps in the stitching-luminance counterpart of whichever filter was
							// chosen above: PlanarReprojection becomes its stitching variant, and
							// Copy becomes fillcopystitchluminance.
							if (matStitch.PostProcessFilter == PostProcessFilterEnum.PlanarReprojection)
								matStitch.PostProcessFilter = PostProcessFilterEnum.PlanarReprojectionStitchingLuminance;
							else
								matStitch.PostProcessFilter = PostProcessFilterEnum.fillcopystitchluminance;
							matStitch.PostProcessMap = differenceTexture;
							matStitch.PostProcessLuminance = luminanceTexture;
							Matrix34 XformTop = Matrix34.Identity;

							pass.DrawList.AddDrawable(matStitch, toolkit.ScreenQuad, XformTop, null, new TextureUsageSet(),
								false, Guid.Empty, Guid.Empty, passState, DrawableSubListCategories.RenderDisplay);
						}
						else
						{
							// Without a ready second layer, layer 0 is shown alone, as in stereo.
							mat.PostProcessMap = luminanceTexture;
							pass.DrawList.AddDrawable(mat, toolkit.ScreenQuad, Matrix34.Identity, null,
								new TextureUsageSet(), false, Guid.Empty, Guid.Empty, passState,
								DrawableSubListCategories.RenderDisplay);
						}
					}
					break;
			}

			// Draw Cameras
			cameraUser.UseCurrentCamera(this, pass);

			// Cut planes in the selection are also drawn in the world pass, not only in the
			// selection pass.
			cutPlaneVisualizer.ShowSelectedCutPlanes(SimpleCurrents.CurrentModelSet,
				Selection.OfType<ICutPlaneDataModel>(), this, pass);

			// Extensions add their content after the built-in drawables, in the order the manager
			// enumerates them.
			foreach (var extension in extensionManager.Extensions)
			{
				extension.BuildWorldPass(this, pass);
			}

			// The watermark is optional; with no wrapper the pass ends here.
			var wrapper = _renderDrawingToolkit.WatermarkWrapper;
			if (wrapper != null)
			{
				// Fill the texture usage.
				var fullscreenTextureBasic = new TextureUsageSet()
				{
					DiffuseSurfaceMap = BuildTextureUsageForTexture(pass, wrapper, null, new TextureOperations(), new TextureSettings())
				};

				// Create a matrix.
				var watermarkRes = wrapper.Resolution;
				var pipRes = pass.DrawingTarget.ViewportSize;

				// Scale the watermark relative to the viewport, shrinking it to fit the width.
				Float3 watermarkScale = new Float3((float)watermarkRes.x / pipRes.x, (float)watermarkRes.y / pipRes.y, 1);
				// A wider-than-viewport watermark is scaled down uniformly so its width fits. For
				// example, 400x100 on an 800x600 viewport gives (0.5, 0.167), while 2000x100 gives
				// (2.5, 0.167), which becomes (1, 0.067) after dividing by 2.5.
				if (watermarkScale.x > 1)
					watermarkScale *= 1.0f / watermarkScale.x;

				// Place it in the lower-right corner, shifted inwards by its scale.
				Float3 watermarkTranslation = new Float3(1 - watermarkScale.x, -1 + watermarkScale.y, 0);

				// With scale (0.5, 0.167) the translation is (0.5, -0.833). A quad spanning -1 to
				// 1 then lands at x 0 to 1 and y -1 to -0.667, flush with the right and bottom
				// edges.
				pass.DrawList.AddDrawable(
					toolkit.WhiteMaterial,
					toolkit.ScreenQuad,
					Matrix34.Compose(watermarkTranslation, watermarkScale, Float3.Origin),
					null,
					fullscreenTextureBasic,
					false,
					Guid.Empty,
					Guid.Empty,
					new DrawState(),
					DrawableSubListCategories.FullscreenNoise);
			}
		}

		/// <summary>
		/// Returns null for a null wrapper, which leaves the diffuse map empty. An assetHandle that
		/// is not an ImageHandle becomes null through the as-cast. The usage is bound to the pass's
		/// device texture storage.
		/// </summary>
		private ITextureUsage BuildTextureUsageForTexture(IDrawingPass pass, ITextureWrapper textureWrapper, IAssetHandle assetHandle,
			TextureOperations texops, TextureSettings texSet)
		{
			if (textureWrapper == null)
			{
				return null;
			}

			var textureWrapperUsage = new AssetTextureWrapperUsage(pass.FrameContext.DeviceAdapterContext.TextureAssetStorage);
			var constructionInfo = new TextureConstructionInfo
			{
				ImageHandle = assetHandle as ImageHandle,
				TextureSettings = texSet,
				TextureOperations = texops,
			};

			textureWrapperUsage.Initialize(textureWrapper, constructionInfo);

			return textureWrapperUsage;
		}

		/// <summary>
		/// A spherical camera without a projected-image preview, in Mono or StereoBlackDiff mode,
		/// needs no selection pass. Otherwise a pass is needed only when something is selected.
		/// </summary>
		public override bool IsSelectionPassRequired()
		{
			if (SimpleCurrents.CurrentCamera.CameraType == CameraTypes.Spherical &&
				SimpleCurrents.CurrentCamera.PreviewProjectedImage == false &&
				SimpleCurrents.CurrentCamera.StereoMode != CameraStereoTypes.Stereo)
			{
				return false;
			}

			return Selection.Any();
		}

		public override void BuildSelectionPassData(IDrawingPass drawingPass)
		{
			// Same condition as IsSelectionPassRequired, so the builder adds nothing in exactly
			// the cases where no pass was requested.
			if (SimpleCurrents.CurrentCamera.CameraType == CameraTypes.Spherical &&
				SimpleCurrents.CurrentCamera.PreviewProjectedImage == false &&
				SimpleCurrents.CurrentCamera.StereoMode != CameraStereoTypes.Stereo)
			{
				return;
			}

			cameraUser.UseCurrentCamera(this, drawingPass);

			// For each selected object the pick target is set before its drawables are added, and
			// the selection color is set after them.
			foreach (var selectedObject in Selection)
			{
				if (selectedObject is IModelInstanceDataModel)
				{
					var model = (IModelInstanceDataModel)selectedObject;

					// Models outside the current model set are skipped.
					if (SimpleCurrents.CurrentModelSet.Models.Any(x => x.Guid == model.Guid))
					{
						drawingPass.DrawingState.PickTarget = PickTarget.Model;
						modelVisualization.SetupModelComponents(this, drawingPass, model);
						drawingPass.DrawingState.ObjectSelectionColor = globalDrawingSettings.ObjectModelSelectionColor;
					}
				}
				else if (selectedObject is IInventoryMaterialDataModel)
				{
					var material = (IInventoryMaterialDataModel)selectedObject;
					// Collects the parts of every current model whose Material is this same
					// instance, with duplicates removed. The pick target and color are still set
					// when no part matches.
					var parts = SimpleCurrents.CurrentModelSet.Models
						.SelectMany(model => model.Parts, (model, part) => new
						{
							model,
							part
						})
						.Where(b => b.part.Material == material)
						.Select(b => b.part)
						.Distinct();

					drawingPass.DrawingState.PickTarget = PickTarget.ModelMaterial;
					foreach (var part in parts)
					{
						modelVisualization.SetupModelComponents(this, drawingPass, part);
					}
					drawingPass.DrawingState.ObjectSelectionColor = globalDrawingSettings.ObjectMaterialSelectionColor;
				}
				else if (selectedObject is ILightDataModel)
				{
					drawingPass.DrawingState.PickTarget = PickTarget.Model;
					lightVisualization.GenerateLightObject(this, drawingPass, selectedObject as ILightDataModel);
					drawingPass.DrawingState.ObjectSelectionColor = globalDrawingSettings.ObjectModelSelectionColor;
				}
				else if (selectedObject is ICameraDataModel)
				{
					// The current camera itself is not drawn.
					if (selectedObject != SimpleCurrents.CurrentCamera)
					{
						drawingPass.DrawingState.PickTarget = PickTarget.Model;
						cameraVisualization.ShowCamera(this, drawingPass, selectedObject as ICameraDataModel);
						drawingPass.DrawingState.ObjectSelectionColor = globalDrawingSettings.ObjectModelSelectionColor;
					}
				}
				else if (selectedObject is IPartInstanceDataModel)
				{
					var part = (IPartInstanceDataModel)selectedObject;

					// If there are no models, there really can't be parts selected.
					if (SimpleCurrents.CurrentModelSet.Models.Any((m) =>
						m.Parts.Any((p) => p.Guid == part.Guid)) == false)
					{
						continue;
					}

					// All three modes draw the part and its recursive children and differ only in
					// pick target and color. Any other mode draws nothing for the part.
					switch (selectingMode.CurrentMode)
					{
						case SelectingModes.Part:
							drawingPass.DrawingState.PickTarget = PickTarget.ModelPartShaded;
							foreach (var childPart in part.FindAllRecursiveChildPartsAndSelf())
							{
								modelVisualization.SetupModelComponents(this, drawingPass, childPart);
							}
							drawingPass.DrawingState.ObjectSelectionColor = globalDrawingSettings.ObjectPartSelectionColor;
							break;
						case SelectingModes.Joint:
							drawingPass.DrawingState.PickTarget = PickTarget.ModelPartSlim;
							foreach (var childPart in part.FindAllRecursiveChildPartsAndSelf())
							{
								modelVisualization.SetupModelComponents(this, drawingPass, childPart);
							}
							drawingPass.DrawingState.ObjectSelectionColor = globalDrawingSettings.ObjectJointSelectionColor;
							break;
						case SelectingModes.Material:
							drawingPass.DrawingState.PickTarget = PickTarget.ModelPartShaded;
							foreach (var childPart in part.FindAllRecursiveChildPartsAndSelf())
							{
								modelVisualization.SetupModelComponents(this, drawingPass, childPart);
							}
							drawingPass.DrawingState.ObjectSelectionColor = globalDrawingSettings.ObjectMaterialSelectionColor;
							break;
					}
				}
				else if (selectedObject is IDecalDataModel)
				{
					drawingPass.DrawingState.PickTarget = PickTarget.ModelPartShaded;
					decalUser.SetupDecalNode(this, drawingPass, selectedObject as IDecalDataModel, null);
					// Decals use the material color in Material mode and the part color in every
					// other mode.
					if (selectingMode.CurrentMode == SelectingModes.Material)
					{
						drawingPass.DrawingState.ObjectSelectionColor = globalDrawingSettings.ObjectMaterialSelectionColor;
					}
					else
					{
						drawingPass.DrawingState.ObjectSelectionColor = globalDrawingSettings.ObjectPartSelectionColor;
					}
				}
				else if (selectedObject is ICutPlaneDataModel)
				{
					drawingPass.DrawingState.PickTarget = PickTarget.Model;
					cutPlaneVisualizer.ShowSelectedCutPlanes(SimpleCurrents.CurrentModelSet,
						new[] {selectedObject as ICutPlaneDataModel}, this, drawingPass);
					drawingPass.DrawingState.ObjectSelectionColor = globalDrawingSettings.ObjectPartSelectionColor;
				}
			}
		}

		/// <summary>
		/// This strategy supplies no post-processing data.
		/// </summary>
		public override PostProcessingData GetPostProcessingData()
		{
			return null;
		}

		/// <summary>
		/// This builder and the five that follow are left empty, so those passes receive no
		/// drawables from this strategy.
		/// </summary>
		public override void BuildEnvironmentPassData(IDrawingPass pass, Guid environmentID)
		{
		}

		public override void BuildLocalLightingEnvironmentPassData(IDrawingPass pass, Guid environmentID)
		{
		}

		public override void BuildShadowPassData(IDrawingPass pass, Guid lightID)
		{
		}

		public override void BuildPlanarReflectionPassData(IDrawingPass pass, Guid planarReflectorID)
		{
		}

		public override void BuildPickingPassData(IDrawingPass pass)
		{
		}

		public override void BuildEnvironmentShadowPassData(IDrawingPass drawingPass, Guid guid)
		{
		}
	}
}
