/*
 * Produces a rough 0 to 1 score for how costly the current view is to render. The polygon counts
 * of parts whose inventory part has a mesh in the project's asset wrapper store are each weighted
 * by EstimateMaterialComplexity and summed across every model in the current model set. That total
 * is mapped onto a log2 scale and multiplied by the share of the screen the scene's bounding
 * sphere covers, from EstimateScreenCoverage. All inputs are read live from the project currents
 * and data store on each call.
 */
using System;

using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.Base.GeometryMath;
using Daldarix.Common.Base.Maths;
using Daldarix.Common.DataModel.Currents;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.DataModel.DataProvider;
using Daldarix.Common.DataModel.Interfaces;
using Daldarix.Common.DataModel.Manage;
using Daldarix.Common.Graphics.Material;
using Daldarix.Common.Interfaces.Asset;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;

namespace Daldarix.Raytrace.Drawing.Viewer.View
{
    public class ViewComplexityHeuristicAnalyzer : IViewComplexityHeuristicAnalyzer
    {
        private readonly IDataProvider document;
        private readonly IProjectCurrents projectCurrents;
        private readonly IProjectAssetAcquisitionManager projectAssetAcquisitionManager;
        private readonly IProjectPackageDataStoreProvider projectDataStoreProvider;
        private readonly IModelHelpers modelHelpers;

        public ViewComplexityHeuristicAnalyzer(IDataProvider document, IProjectCurrents projectCurrents,
            IProjectAssetAcquisitionManager projectAssetAcquisitionManager,
            IProjectPackageDataStoreProvider projectDataStoreProvider, IModelHelpers modelHelpers)
        {
            this.document = document;
            this.modelHelpers = modelHelpers;
            this.projectDataStoreProvider = projectDataStoreProvider;
            this.projectAssetAcquisitionManager = projectAssetAcquisitionManager;

            this.projectCurrents = projectCurrents;
        }

        public float EstimateCurrentViewComplexity()
        {
            // how many polys and how complicated are the shaders
            float complexity = 0.0f;
            foreach (var modelInstance in projectCurrents.CurrentModelSet.Models)
            {
                foreach (var partInstance in modelInstance.Parts)
                {
                    // Null parts, parts without an inventory part, and parts with no wrapper in
                    // the store add nothing.
                    if (partInstance?.InventoryPart != null &&
                        projectDataStoreProvider.ProjectDataStore.AssetWrapperStore.ContainsKey(
                            partInstance.InventoryPart))
                    {
                        // The as cast gives null for wrappers that are not meshes, and the next
                        // check then skips them.
                        var meshWrapper =
                            projectDataStoreProvider.ProjectDataStore.AssetWrapperStore.GetValue(partInstance
                                .InventoryPart) as IMeshWrapper;

                        if (meshWrapper?.Mesh != null && meshWrapper.Mesh.HasAnyFaces)
                        {
                            int polygonCount = 0;
                            if (meshWrapper.Mesh.HasFaces)
                            {
                                polygonCount += meshWrapper.Mesh.Faces.Count;
                            }

                            if (meshWrapper.Mesh.HasFacesStrip)
                            {
                                // A strip of n entries yields n − 2 triangles, so a mesh with 3000
                                // faces and a 502-entry strip counts 3500.
                                polygonCount += meshWrapper.Mesh.FacesStrip.Count - 2;
                            }

                            float materialComplexity = EstimateMaterialComplexity(partInstance.Material);
                            // For example, 3500 polygons with a weight of 6 (base plus a diffuse
                            // map) add 21000.
                            complexity += polygonCount * materialComplexity;
                        }
                    }
                }
            }

            // we don't want to make it less than 10,000 polygons
            if (complexity < 10000.0f)
            {
                // Raising the total to 10000 makes it map to a geometric complexity of exactly 0
                // below, and a view with no qualifying parts then scores 0.
                complexity = 10000.0f;
            }

            // How do we know what's acceptable and how many polygons a machine can handle? Log.
            // At 10000 polygons, our base is (1 polygon * 1 complexity) = 10000
            // We can do some math to figure out how many log_2 greater 10000 is than what we can handle.
            // the assumption I've made is that each log_2 is one halving of the acceptable
            // I.E., a machine that can handle R polygons at some base material level
            // can handle around R/2 at +1 base material level,
            // then R/4 at +2 base material level    (+3 would be R/8, +4 would be R/16, etc)
            // falloff is not linear but logarithmic base 2

            const int MAXIMUM_POLYGONAL_COMPLEXITY = 22; // maximum is 4 million polygons
            const double NORMALIZING_FACTOR = 0.5;
            // About 13.29, the log2 of the 10000 floor.
            double logbase2 = Math.Log(10000.0, 2);


            double logarithmicValue = Math.Log(complexity, 2);
            // The value is 0 at 10000 and 0.5 at 2^22, about 4.19 million. For 1,000,000, log2 is
            // about 19.93, so (19.93 − 13.29) / 8.71 × 0.5 is about 0.38.
            double normalizedValue = ((logarithmicValue - logbase2) / (MAXIMUM_POLYGONAL_COMPLEXITY - logbase2)) *
                                     NORMALIZING_FACTOR;
            // The floor above keeps this from going below 0, and it only reaches the upper bound
            // of 1 above log2 of about 30.7.
            double geometricComplexity = MathHelpers.Clamp(normalizedValue, 0.0, 1.0);


            // now let's add in screen coverage.
            float screenCoverage = EstimateScreenCoverage();
            // A coverage floor of 0.2 keeps a small object from cutting the score by more than a
            // factor of five. For example, 0.38 × 0.2 is about 0.076.
            screenCoverage = MathHelpers.Clamp(screenCoverage, 0.2f, 1.0f);
            return (float) geometricComplexity * screenCoverage;
        }

        private float EstimateMaterialComplexity(IInventoryMaterialDataModel partMaterial)
        {
            // Every material starts at 5, including a missing one. A diffuse map plus a bump used
            // as displacement plus subsurface totals 5 + 1 + 12 + 8 = 26.
            float materialComplexity = 5.0f;

            if (partMaterial == null)
            {
                return materialComplexity;
            }

            if (partMaterial.DiffuseMap != null)
            {
                materialComplexity += 1f;
            }

            if (partMaterial.SpecularMap != null)
            {
                materialComplexity += 1f;
            }

            if (partMaterial.TransparencyMap != null)
            {
                materialComplexity += 2f;
            }

            if (partMaterial.AnisotropicMap != null)
            {
                materialComplexity += 1f;
            }

            if (partMaterial.BumpMap != null)
            {
                if (partMaterial.BumpAsDisplacement)
                {
                    // Displacement adds 10 on top of the 2 for any bump map, for 12 in all.
                    materialComplexity += 10f;
                }

                materialComplexity += 2f;
            }


            // These type checks are independent ifs, so a material matching more than one type
            // collects each bonus.
            if (partMaterial.Material is MetallicPaintMaterial)
            {
                materialComplexity += 1f;
            }

            if (partMaterial.Material is GenericMaterial)
            {
                materialComplexity += 1f;
            }

            if (partMaterial.Material is GlassMaterial)
            {
                materialComplexity += 1f;
            }

            if (partMaterial.Material is ThinFilmMaterial)
            {
                materialComplexity += 1f;
            }

            if (partMaterial.Material is SubsurfaceMaterial)
            {
                materialComplexity += 8f;
            }

            return materialComplexity;
        }

        private float EstimateScreenCoverage()
        {
            // Without a camera, or with a turntable camera, the view counts as fully covered.
            if (projectCurrents.CurrentCamera == null ||
                projectCurrents.CurrentCamera.CameraType == Common.Base.Types.CameraTypes.TurntableCamera)
            {
                return 1.0f;
            }

            AxisAlignedBoundingBox aabb = new AxisAlignedBoundingBox();
            // The box starts inverted so that the first Union sets it. If there are no models or
            // props it stays inverted and coverage falls back to 1.
            aabb.SetAccumulationStartValues();

            foreach (var modelInstance in projectCurrents.CurrentModelSet.Models)
            {
                aabb.Union(modelHelpers.GetModelInstanceWorldSpaceBoundingBox(modelInstance).GetBoundingBox());
            }

            foreach (var prop in projectCurrents.CurrentScene.Props)
            {
                aabb.Union(modelHelpers.GetModelInstanceWorldSpaceBoundingBox(prop).GetBoundingBox());
            }

            if (aabb.IsInverted())
            {
                return 1.0f;
            }

            BoundingSphere bs = aabb.GetBoundingSphere();
            // The frustum uses a near plane of 0.1, a far plane of 100, and the camera's width
            // over height as the aspect.
            var frustum = CameraHelpers.GenerateFrustum(projectCurrents.CurrentCamera,
                projectCurrents.CurrentCamera.AspectRatio.x / projectCurrents.CurrentCamera.AspectRatio.y, 0.1f, 100.0f);

            // The distance runs from the camera matrix's d column to the center of the bounding
            // sphere.
            float distance = Common.Base.Types.Float3.Distance(frustum.CameraMatrix.d, bs.Center);
            // distance subtended
            float distSubtended = distance * (float) Math.Tan(frustum.PerspectiveVFov * 0.5f) * 2.0f;

            float fullscreenarea = distSubtended * distSubtended * frustum.AspectRatio;
            float percentCoverage = MathHelpers.Clamp(
                (float) Math.PI * bs.Radius * bs.Radius / fullscreenarea, 0.0f, 1.0f);
            return percentCoverage;
        }
    }
}
