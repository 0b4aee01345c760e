/*
 * Renders a 128×128 preview of a light data model's IES profile: a flat plane facing a fixed
 * camera is lit by a rectangular area light whose shader reads the light's .ies file from the
 * project asset store. RenderThumbnail rejects non-light models and an uninitialized renderer and
 * records the light. On the first call it builds the whole scene through ConstructScene, which
 * reads that recorded light. Every call then opens a transaction on the same scene name, re-binds
 * the plane's material, re-declares the light from the current model, commits, and lets the base
 * class render. ShutdownScene clears the build flag so the next render rebuilds.
 */
#region

using Daldarix.Common.Asset.Asset;
using Daldarix.Common.Base.Extensions;
using Daldarix.Common.Base.GeometryMath;
using Daldarix.Common.Base.Types;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.DataModel.Interfaces;
using Daldarix.Common.Graphics.Geometry;
using Daldarix.Common.Interfaces;
using Daldarix.Common.Interfaces.Draw;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Common.Interfaces.Raytrace.Data;
using Daldarix.ObjectPanarchy.Panarchy;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Daldarix.Common.Base.Exceptions;
using Matrix34 = Daldarix.Common.Base.Types.Matrix34;

#endregion

namespace Daldarix.Raytrace.Drawing.Viewer.Thumbnail
{
    public class IesProfileThumbnailRenderer : ThumbnailRendererBase
    {
        private readonly IContext context;
        /// <summary>
        /// Used both for the camera's resolution and for the render target size, so the two always
        /// match.
        /// </summary>
        private const int THUMBNAIL_RESOLUTION = 128;
        /// <summary>
        /// Must be a ProjectAssetAccessor when a thumbnail is rendered: it is cast with as and
        /// GetAssetStorePath is called on the result, so any other implementation gives a
        /// NullReferenceException.
        /// </summary>
        private readonly Common.DataModel.Interfaces.IAssetAccessor assetAccessor;
        /// <summary>
        /// Set once ConstructScene has run and cleared by ShutdownScene, so the scene is built once
        /// per renderer lifetime.
        /// </summary>
        private bool lightSceneCreated = false;

        // We are rendering a faux-scene, and so the each of the entities need to have specific unique names
        // We assign them in the constructor from instances provided by a system that guarantees uniqueness
        private string lightShaderName;
        private string lightLightName;
        private string lightInstanceName;
        /// <summary>
        /// Names the profile object that CreateLightProfile loads from the .ies file and that the
        /// shader's ies_profile attribute points to.
        /// </summary>
        private string lightProfileName;

        /// <summary>
        /// The light being previewed. It is set on each accepted RenderThumbnail call before
        /// ConstructScene or CreateLightForThumbnail read it, so neither may run before a light has
        /// been passed in.
        /// </summary>
        private ILightDataModel lightDataModel;

        public IesProfileThumbnailRenderer(IRendererApiProvider rendererApiProvider,
            ICurrentViewportContextProvider currentViewportContextProvider, IUniqueNamer uniqueNamer,
            IContext context, Common.DataModel.Interfaces.IAssetAccessor assetAccessor) : base(rendererApiProvider,
            currentViewportContextProvider,
            uniqueNamer)
        {
            this.context = context;
            this.assetAccessor = assetAccessor;
            // Each name is made unique once here and reused on every render, so each thumbnail
            // addresses the same shader, light, instance and profile entries by name.
            lightShaderName = uniqueNamer.MakeUnique("lightthumbnail_shader");
            lightLightName = uniqueNamer.MakeUnique("lightthumbnail_light");
            lightInstanceName = uniqueNamer.MakeUnique("lightthumbnail_lightinstance");
            lightProfileName = uniqueNamer.MakeUnique("lightthumbnail_lightprofile");
        }

        public override BitmapSource RenderThumbnail(IBaseDataModel dataModel,
            bool allowMapperCreation)
        {
            // Any other kind of data model yields null rather than an image.
            if (dataModel is ILightDataModel == false)
            {
                return null;
            }

            // No transaction can be opened before the renderer API is initialized, so this also
            // returns null.
            if (RendererApiProvider.IsInitialized == false)
            {
                return null;
            }

            // Stored before ConstructScene runs, because that method reads this field to find the
            // .ies file and the intensity.
            lightDataModel = dataModel as ILightDataModel;

            // Request scene from raytracer - this will construct a new renderer bundle, or return the cached one if it already exists.
            IRendererApi rendererApi = RendererApiProvider.RendererApi;

            if (lightSceneCreated == false)
            {
                // The scene will never change, so we just construct it once
                // and then update the subset we need to
                ConstructScene();
                // The flag is raised only after construction, so if ConstructScene throws, a later
                // call builds the scene again.
                lightSceneCreated = true;
            }

            // None of the changes below take effect until the Commit at the end of this block.
            using (ITransactionApi trans = rendererApi.CreateTransaction(SceneName))
            {
                // The updater is fetched on each call and initialized with this transaction, so
                // the material it writes lands in the same commit as the instance that references
                // it by MaterialName.
                MaterialUpdater = context.Get<IMaterialMapUpdater>();
                MaterialUpdater.Initialize(null, null, false, trans, true);

                // A fresh Instance starts empty, so the mesh has to be attached again alongside
                // the material before it replaces the existing object instance.
                Instance obj = new Instance();
                obj.Attached = ObjectName;
                obj.AssignAttribute("material", new Ref() {Reference = MaterialUpdater.MaterialName});
                trans.ModifyInstance(ObjectInstanceName, obj);

                // Re-declares the light from the current lightDataModel, so a later call with a
                // different light is not stuck with the one used when the scene was first built.
                CreateLightForThumbnail(trans);

                // Update the scene with the new camera and the new instance map lists
                Scene scene = new Scene();
                scene.CameraInstance = CameraInstanceName;
                scene.Options = OptionsName;
                scene.RootGroup = RootGroupName;
                trans.ModifyScene(SceneName, scene);
                trans.Commit();
            }

            // The base class renders the scene that was just committed.
            return DoRenderThumbnail();
        }

        public override void ConstructScene()
        {
            // The camera sits 2.5 units out on +Z, looks at the origin with Y up, and so faces the
            // plane head on.
            Matrix34 target =
                Matrix34.LookAt(new Float3(0f, 0f, 2.5f), new Float3(0f, 0f, 0f), Float3.YAxis);
            // The plane passes through the origin with normal +Z and is turned into an indexed
            // mesh by ProceduralMeshCreator.
            ProceduralMeshHandle plane = new ProceduralMeshHandle(ProceduralMeshType.Plane,
                new ProceduralPlaneData(Common.Base.GeometryMath.Plane.FromNormalAndPoint(Float3.ZAxis, Float3.Origin),
                    new Float2(-1f, 1f), 1));
            IMesh planeMesh = ProceduralMeshCreator.GenerateProcedural(ProceduralMeshType.Plane,
                plane.ProceduralMeshData);


            IRendererApi rendererApi = RendererApiProvider.RendererApi;
            using (ITransactionApi trans = rendererApi.CreateTransaction(SceneName))
            {
                // Create the triangle mesh
                TriangleMesh mesh = new TriangleMesh();
                mesh.Faces = planeMesh.Faces;
                mesh.Vertices = planeMesh.Vertices;
                mesh.Normals = planeMesh.Normals;
                // Only the first texture coordinate set is used, so the generated mesh must have
                // at least one.
                mesh.UVs = planeMesh.TextureCoordinates[0].Tex2;
                trans.DeclareTriangleMesh(ObjectName, mesh);

                // Create the instance of the object mesh
                Instance objectInstance = new Instance();
                objectInstance.Attached = ObjectName;
                trans.DeclareInstance(ObjectInstanceName, objectInstance);

                // Set the instance transform
                InstanceTransform objectInstTransform =
                    new InstanceTransform() {Transform = Matrix34.Identity};
                trans.SetInstanceTransform(ObjectInstanceName, objectInstTransform);

                // Create the camera
                Camera cameraObject = new Camera();
                cameraObject.BackplateLensEffectsEnabled = false;
                cameraObject.BackplateTonemappingEnabled = false;
                cameraObject.Aperture = 0.024f;
                // Aspect 1 matches the square THUMBNAIL_RESOLUTION × THUMBNAIL_RESOLUTION output.
                cameraObject.Aspect = 1.0f;
                cameraObject.FocalLength = 0.035f;
                cameraObject.Orthographic = false;
                cameraObject.ResolutionX = THUMBNAIL_RESOLUTION;
                cameraObject.ResolutionY = THUMBNAIL_RESOLUTION;

                // Fixed tone mapping settings, the same for every thumbnail, so brightness
                // differences between previews come only from the light's own values.
                cameraObject.AssignAttribute("mip_whitepoint", Color3F.White);
                cameraObject.AssignAttribute("mip_vignetting", 0f);
                cameraObject.AssignAttribute("mip_crush_blacks", 0f);
                cameraObject.AssignAttribute("mip_burn_highlights", 1f);
                cameraObject.AssignAttribute("mip_saturation", 1f);
                cameraObject.AssignAttribute("mip_gamma", 2.2f);
                cameraObject.AssignAttribute("mip_cm2_factor", 1f);
                cameraObject.AssignAttribute("mip_film_iso", 100f);
                cameraObject.AssignAttribute("mip_camera_shutter", 1f);
                cameraObject.AssignAttribute("mip_f_number", 1f);
                cameraObject.AssignAttribute("tm_tonemapper", "mia_exposure_photographic");
                cameraObject.AssignAttribute("iray_internal_tonemapper", true);
                trans.DeclareCamera(CameraName, cameraObject);

                // Create the camera instance
                Instance cameraInstObject = new Instance();
                cameraInstObject.Attached = CameraName;
                trans.DeclareInstance(CameraInstanceName, cameraInstObject);

                // Set the camera instance transform
                InstanceTransform camInstTransformObject =
                    new InstanceTransform() {Transform = target};
                trans.SetInstanceTransform(CameraInstanceName, camInstTransformObject);

                // Create the light
                string assetStorePath = (assetAccessor as Common.DataModel.Asset.ProjectAssetAccessor).GetAssetStorePath();
                string iesFilename = lightDataModel.AssetHandle.Guid.ToString() + ".ies";
                string fullIESPath = Path.Combine(assetStorePath, iesFilename);

                Light lightShaderShape = new Light();
                ShaderGraph lightShader = new ShaderGraph();

                lightShaderShape.AssignAttribute("visible", false);
                lightShaderShape.AssignAttribute("matte", true);
                Color3F lightColor = lightDataModel.GetOverallLightIntensity();
                // The color is split into a peak and a normalized tint. For (2, 1, 0.5) the peak
                // is 2 and the tint is (1, 0.5, 0.25). An all-zero color uses the floor of 0.001,
                // which avoids dividing by zero and gives a black tint.
                float intensity = Math.Max(lightColor.Max(), 0.001f);
                Color3F nColor = lightColor * (1f / intensity);
                // The shader receives the peak times 0.005, so the peak of 2 above becomes 0.01.
                float scale = 0.005f;
                lightShader.ShaderGraphDecl = "mdl::lights::Light_ies";
                lightShader.DeclSourceFile = "${shader}/lights.mdl";
                lightShader.AssignAttribute("ies_profile", new Ref() {Reference = lightProfileName});
                lightShaderShape.LightShape = Light.LightShapes.Rectangular;
                lightShaderShape.LightType = Light.LightTypes.Area;
                lightShader.AssignAttribute("light_color", nColor);
                lightShader.AssignAttribute("intensity", intensity * scale);
                trans.CreateLightProfile(lightProfileName, lightShaderName, fullIESPath);
                trans.DeclareShaderGraph(lightShaderName, lightShader);

                // Links the light shape to the shader graph by name. This is how the IES shader
                // and its profile reach the light.
                lightShaderShape.AssignAttribute("material", new Ref() {Reference = lightShaderName});
                trans.DeclareLight(lightLightName, lightShaderShape);

                Instance li = new Instance();
                li.Attached = lightLightName;
                trans.DeclareInstance(lightInstanceName, li);

                InstanceTransform lightTransformObject =
                    new InstanceTransform();
                Matrix34 lightTransform =
                    Matrix34.LookAt(new Float3(0f, -0.75f, 0.1f), new Float3(0, -1.0f, 0.1f), Float3.ZAxis);
                lightTransformObject.Transform = lightTransform;
                trans.SetInstanceTransform(lightInstanceName, lightTransformObject);

                // Declare the config group
                Group group = new Group();
                // The inner group holds only the plane instance, while the root group collects
                // that group with the camera and light instances.
                group.Attached.Add(ObjectInstanceName);
                trans.DeclareGroup(GroupName, group);

                // Declare the root group
                Group rootGroup = new Group();
                rootGroup.Attached.Add(GroupName);
                rootGroup.Attached.Add(CameraInstanceName);
                rootGroup.Attached.Add(lightInstanceName);
                rootGroup.AssignAttribute("visible", true);
                trans.DeclareGroup(RootGroupName, rootGroup);

                // Declare the options
                Options opts = new Options();
                opts.AssignAttribute("iray_environment_resolution_x", 64);
                opts.AssignAttribute("iray_environment_resolution_y", 32);

                // Progressive rendering stops at 20 samples or a time limit of 2. The denoiser
                // starts at iteration 20, the same as the sample cap.
                opts.AssignAttribute("progressive_rendering_max_samples", 20);
                opts.AssignAttribute("progressive_rendering_max_time", 2);
                opts.AssignAttribute("post_denoiser_available", true);
                opts.AssignAttribute("post_denoiser_enabled", true);
                opts.AssignAttribute("post_denoiser_start_iteration", 20);
                opts.AssignAttribute("filter", 2);
                opts.AssignAttribute("radius", 1.5f);

                opts.AssignAttribute("matte_area_lights_visible", true);
                opts.AssignAttribute("force_builtin_bump_linear_gamma", true);
                trans.DeclareOptions(OptionsName, opts);

                // Declare the scene
                Scene sceneObject = new Scene();
                sceneObject.CameraInstance = CameraInstanceName;
                sceneObject.Options = OptionsName;
                sceneObject.RootGroup = RootGroupName;
                trans.DeclareScene(SceneName, sceneObject);

                // Commit
                trans.Commit();
            }

            // Created after the commit and against the scene name just declared. The target is
            // sized to the same resolution as the camera.
            SceneRenderer = rendererApi.CreateRenderer(SceneName, rendererApi.Name, true, SceneName);
            RenderTarget = rendererApi.CreateRenderTarget(Common.Interfaces.Raytrace.RenderTargetOptions.Default,
                SceneName);
            RenderTarget.SetSize(THUMBNAIL_RESOLUTION, THUMBNAIL_RESOLUTION);
        }

        /// <summary>
        /// Rebuilds the light, shader graph and profile inside the caller's transaction and does
        /// not commit; RenderThumbnail commits them together with the material and scene changes.
        /// </summary>
        private void CreateLightForThumbnail(ITransactionApi trans)
        {
            // Retrieve the light
            string assetStorePath = (assetAccessor as Common.DataModel.Asset.ProjectAssetAccessor).GetAssetStorePath();
            string iesFilename = lightDataModel.AssetHandle.Guid.ToString() + ".ies";
            string fullIESPath = Path.Combine(assetStorePath, iesFilename);

            Light lightShaderShape = new Light();
            ShaderGraph lightShader = new ShaderGraph();
            lightShaderShape.AssignAttribute("visible", false);
            lightShaderShape.AssignAttribute("matte", true);
            Color3F lightColor = lightDataModel.GetOverallLightIntensity();
            // This is the same peak and tint split as in ConstructScene. A color of (0, 0, 0)
            // still gives a peak of 0.001 and a shader intensity of 0.000005.
            float intensity = Math.Max(lightColor.Max(), 0.001f);
            Color3F nColor = lightColor * (1f / intensity);
            float scale = 0.005f;
            lightShader.ShaderGraphDecl = "mdl::lights::Light_ies";
            lightShader.DeclSourceFile = "${shader}/lights.mdl";
            lightShader.AssignAttribute("ies_profile", new Ref() {Reference = lightProfileName});

            lightShaderShape.LightShape = Light.LightShapes.Rectangular;
            lightShaderShape.LightType = Light.LightTypes.Area;

            lightShader.AssignAttribute("light_color", nColor);
            lightShader.AssignAttribute("intensity", intensity * scale);

            trans.CreateLightProfile(lightProfileName, lightShaderName, fullIESPath);
            trans.DeclareShaderGraph(lightShaderName, lightShader);

            lightShaderShape.AssignAttribute("material", new Ref() {Reference = lightShaderName});

            trans.DeclareLight(lightLightName, lightShaderShape);

            Instance li = new Instance();
            li.Attached = lightLightName;
            // ModifyInstance rather than DeclareInstance, because ConstructScene has already
            // declared this instance name.
            trans.ModifyInstance(lightInstanceName, li);

            InstanceTransform lightTransformObject =
                new InstanceTransform();
            Matrix34 lightTransform =
                Matrix34.LookAt(new Float3(0f, -0.75f, 0.1f), new Float3(0, -1.0f, 0.1f), Float3.ZAxis);
            lightTransformObject.Transform = lightTransform;
            trans.SetInstanceTransform(lightInstanceName, lightTransformObject);
        }

        protected override void ShutdownScene()
        {
            base.ShutdownScene();
            // Cleared after the base shutdown, so the next RenderThumbnail call runs
            // ConstructScene again on a fresh scene.
            lightSceneCreated = false;
        }
    }
}
