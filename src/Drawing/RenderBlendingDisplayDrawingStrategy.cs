using System.Linq;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.UDrive.Drawing.Interfaces;
using Daldarix.UDrive.Drawing.Low;
using Daldarix.UDrive.Drawing.Pass;
using Daldarix.UDrive.ProjectDrawing.DrawingStrategy;
using Daldarix.UDrive.ProjectDrawing.DrawingStrategy.StrategyComponents;
using Daldarix.UDrive.ProjectDrawing.Interfaces;

namespace Daldarix.Raytrace.Drawing.Viewer.Drawing
{
	/// <summary>
	/// Fades the rendered image in over the raster scene: the raster scene is drawn as the engine's
	/// raster strategy draws it, then the rendered image of RenderDisplayDrawingStrategy over it at
	/// the render weight (1 shows the render only, 0 the raster only).
	/// </summary>
	public class RenderBlendingDisplayDrawingStrategy : RenderDisplayDrawingStrategy
	{
		private readonly ViewportProjectDrawingStrategy rasterStrategy;
		private float renderWeight;

		public RenderBlendingDisplayDrawingStrategy(IProjectDocumentContextProvider documentContextProvider, SceneUser sceneUser, LightUser lightUser, ModelVisualization modelVisualization, ModelSceneIDMapping modelSceneIDMapping, ModelGroundShadowIDMapping modelGroundShadowIDMapping, IToolKit toolkit, LightVisualization lightVisualization, CameraUser cameraUser, IGlobalDrawingSettings globalDrawingSettings, CameraVisualization cameraVisualization, BackgroundUser backgroundUser, IRenderDrawingToolkit renderDrawingToolkit, DecalUser decalUser, AnimationVisualizer animationVisualizer, PhysicsPathVisualizer physicsPathVisualizer, PostProcessingPassGenerator postProcessingPassGenerator, CutPlaneUser cutPlaneUser, CutPlaneVisualizer cutPlaneVisualizer)
			: base(documentContextProvider, sceneUser, lightUser, modelVisualization, modelSceneIDMapping, modelGroundShadowIDMapping, toolkit, lightVisualization, cameraUser, globalDrawingSettings, cameraVisualization, backgroundUser, renderDrawingToolkit, decalUser, cutPlaneVisualizer, cutPlaneUser)
		{
			// A blend shows no drop target, so the raster strategy gets no drop-target visualizer.
			rasterStrategy = new ViewportProjectDrawingStrategy(documentContextProvider, cameraVisualization, cameraUser,
				globalDrawingSettings, lightUser, sceneUser, decalUser, null, modelVisualization, lightVisualization,
				animationVisualizer, toolkit, modelSceneIDMapping, modelGroundShadowIDMapping, physicsPathVisualizer,
				cutPlaneVisualizer, cutPlaneUser);
		}

		public void AssignRenderTextures(IRenderTargets renderTargets, float renderWeight)
		{
			AssignRenderTargets(renderTargets);
			this.renderWeight = renderWeight;
		}

		protected override void DocumentInitialized()
		{
			base.DocumentInitialized();
			rasterStrategy.FrameType = FrameType;
			rasterStrategy.Initialize(SimpleCurrents, Selection, AssetAccessor);
		}

		public override void BuildWorldPassData(IDrawingPass pass, int worldPassIndex)
		{
			rasterStrategy.BuildWorldPassData(pass, worldPassIndex);
			// The raster scene's clear color stays; the rendered image is blended over the scene
			// instead of replacing it.
			var rasterClearColor = pass.DrawingTarget.ClearColor;
			var firstRenderDrawable = pass.DrawList.Drawables.Count;

			base.BuildWorldPassData(pass, worldPassIndex);
			pass.DrawingTarget.ClearColor = rasterClearColor;

			foreach (var drawable in pass.DrawList.Drawables.Skip(firstRenderDrawable)
				.Where(d => d.Category == DrawableSubListCategories.RenderDisplay))
			{
				drawable.State.BlendFactor = renderWeight;
				drawable.State.SourceBlend = Blend.BlendFactor;
				drawable.State.DestinationBlend = Blend.InverseBlendFactor;
			}
		}
	}
}
