// Stand-in for the engine's strategy components: the users and visualizers a project drawing strategy hands its passes to; each adds its drawables to the pass.
using System;
using System.Collections.Generic;
using Daldarix.Common.Base.Types;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.Graphics.Material;
using Daldarix.UDrive.Drawing.Interfaces;
using Daldarix.UDrive.Drawing.Pass;

namespace Daldarix.UDrive.ProjectDrawing.DrawingStrategy.StrategyComponents
{
    using Strategy = Daldarix.UDrive.ProjectDrawing.DrawingStrategy.AProjectDrawingStrategy.AProjectDrawingStrategy;

    internal static class ComponentDrawables
    {
        // The drawable keeps a copy of the pass state, so the pick target in force when it was added.
        public static void Add(IDrawingPass pass, BaseMaterial material, Matrix34 transform, Guid objectGuid, Guid parentGuid,
            DrawableSubListCategories category)
        {
            pass.DrawList.AddDrawable(material, null, transform, null, new TextureUsageSet(), false, objectGuid, parentGuid,
                pass.DrawingState.Copy(), category);
        }
    }

    public class SceneUser
    {
    }

    public class LightUser
    {
    }

    public class BackgroundUser
    {
    }

    public class CutPlaneUser
    {
    }

    public class ModelSceneIDMapping
    {
    }

    public class ModelGroundShadowIDMapping
    {
    }

    public class DropTargetVisualizer
    {
    }

    public class AnimationVisualizer
    {
    }

    public class PhysicsPathVisualizer
    {
    }

    public class CameraUser
    {
        public void UseCurrentCamera(Strategy strategy, IDrawingPass pass)
        {
            var camera = strategy.SimpleCurrents.CurrentCamera;
            if (camera != null)
            {
                ComponentDrawables.Add(pass, null, camera.CameraMatrix, camera.Guid, Guid.Empty, DrawableSubListCategories.Camera);
            }
        }
    }

    public class CameraVisualization
    {
        public void ShowCamera(Strategy strategy, IDrawingPass pass, ICameraDataModel camera)
        {
            ComponentDrawables.Add(pass, null, camera.CameraMatrix, camera.Guid, Guid.Empty, DrawableSubListCategories.Camera);
        }
    }

    public class ModelVisualization
    {
        public void SetupModelComponents(Strategy strategy, IDrawingPass pass, IModelInstanceDataModel model)
        {
            foreach (var part in model.Parts)
            {
                ComponentDrawables.Add(pass, null, model.Transform, part.Guid, model.Guid, DrawableSubListCategories.Model);
            }
        }

        public void SetupModelComponents(Strategy strategy, IDrawingPass pass, IPartInstanceDataModel part)
        {
            ComponentDrawables.Add(pass, null, part.Transform, part.Guid, Guid.Empty, DrawableSubListCategories.Model);
        }
    }

    public class LightVisualization
    {
        public void GenerateLightObject(Strategy strategy, IDrawingPass pass, ILightDataModel light)
        {
            ComponentDrawables.Add(pass, null, Matrix34.Identity, light.Guid, Guid.Empty, DrawableSubListCategories.Light);
        }
    }

    public class DecalUser
    {
        public void SetupDecalNode(Strategy strategy, IDrawingPass pass, IDecalDataModel decal, UserMaterial overrideMaterial)
        {
            ComponentDrawables.Add(pass, overrideMaterial, Matrix34.Identity, decal.Guid, Guid.Empty, DrawableSubListCategories.Decal);
        }
    }

    public class CutPlaneVisualizer
    {
        public void ShowSelectedCutPlanes(IModelSetDataModel modelSet, IEnumerable<ICutPlaneDataModel> cutPlanes, Strategy strategy, IDrawingPass pass)
        {
            var parentGuid = modelSet == null ? Guid.Empty : modelSet.Guid;
            foreach (var cutPlane in cutPlanes)
            {
                ComponentDrawables.Add(pass, null, Matrix34.Identity, cutPlane.Guid, parentGuid, DrawableSubListCategories.CutPlane);
            }
        }
    }
}
