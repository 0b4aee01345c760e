/*
 * Renders a 128 by 128 preview of an inventory material on a sphere through the renderer API. The
 * first RenderThumbnail call builds a lasting scene with ConstructScene: a sphere mesh with UVs
 * projected from the camera view, a camera, groups, options and a scene record. Each later call
 * opens a transaction that only swaps the sphere instance's material and updates the environment
 * settings, and then hands off to the base class's DoRenderThumbnail. The environment path depends
 * on whether ProRender is enabled, with a bundled default environment for the non-ProRender case
 * when no environment mapper is found. ShutdownScene clears the scene and sky flags so the next
 * render builds everything again.
 */
namespace Daldarix.Raytrace.Drawing.Viewer.Thumbnail {
    using System;
    using System.IO;
    using System.Reflection;
    using System.Windows.Media.Imaging;
    using Daldarix.Common.Base;
    using Daldarix.Common.Base.General;
    using Daldarix.Common.Base.Logging;
    using Daldarix.Common.Base.Types;
    using Daldarix.Common.DataModel.DataModels;
    using Daldarix.Common.Graphics.Geometry;
    using Daldarix.Common.Interfaces;
    using Daldarix.Common.Interfaces.Draw;
    using Daldarix.Common.Interfaces.Image;
    using Daldarix.Common.Interfaces.Progress;
    using Daldarix.Common.Interfaces.Raytrace;
    using Daldarix.Common.Interfaces.Raytrace.Data;
    using Daldarix.Exchange.Imaging.Types;
    using Daldarix.ObjectPanarchy.Panarchy;
    using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
    using Daldarix.Raytrace.RendererApi.Mapper.Mappers;
    using Daldarix.UDrive.Drawing.Manage;

    /// <summary>
    /// Keeps the scene names, renderer and render target in base-class members and relies on
    /// materialSceneCreated to build that scene only once per lifetime of the scene.
    /// </summary>
    public class MaterialThumbnailRenderer : ThumbnailRendererBase {
        #region Private Fields

        /// <summary>
        /// Used for both the camera resolution and the render target size, so changing it here
        /// keeps the two in step.
        /// </summary>
        private const int THUMBNAIL_RESOLUTION = 128;

        /// <summary>
        /// Resolves a fresh IMaterialMapUpdater on every render.
        /// </summary>
        private readonly Daldarix.ObjectPanarchy.Panarchy.IContext context;
        /// <summary>
        /// Loads the default environment image after it has been extracted to a temporary file.
        /// </summary>
        private readonly IImageManager imageManager;

        /// <summary>
        /// These three cached default-environment objects are built once, on the first
        /// non-ProRender render without an environment mapper. They are declared again in each such
        /// transaction, and ShutdownScene does not reset them.
        /// </summary>
        private Daldarix.Common.Interfaces.Raytrace.Data.Image defaultEnvironmentImage;
        private Daldarix.Common.Interfaces.Raytrace.Data.Texture defaultEnvironmentTexture;
        private Daldarix.Common.Interfaces.Raytrace.Data.Function defaultEnvironmentShader;
        /// <summary>
        /// Set by RenderThumbnail just before ConstructScene runs and cleared by ShutdownScene.
        /// </summary>
        private bool materialSceneCreated = false;
        /// <summary>
        /// Once the physical sky shader has been declared, later renders modify it instead of
        /// declaring it again.
        /// </summary>
        private bool physicalSkyShaderCreated = false;

        #endregion Private Fields

        #region Public Constructors

        public MaterialThumbnailRenderer(IRendererApiProvider rendererApiProvider, ICurrentViewportContextProvider currentViewportContextProvider, IUniqueNamer uniqueNamer, Daldarix.ObjectPanarchy.Panarchy.IContext context, IImageManager imageManager) : base(rendererApiProvider, currentViewportContextProvider, uniqueNamer) {
            this.context = context;
            this.imageManager = imageManager;
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Returns null without touching the scene when the model is not an
        /// IInventoryMaterialDataModel or when the renderer API is not yet initialized.
        /// </summary>
        public override BitmapSource RenderThumbnail(IBaseDataModel dataModel, bool allowMapperCreation) {
            if (dataModel is IInventoryMaterialDataModel == false) {
                return null;
            }

            if (!RendererApiProvider.IsInitialized) {
                return null;
            }

            var api = RendererApiProvider.RendererApi;

            // The flag is set before construction, so ConstructScene runs at most once until
            // ShutdownScene resets the flag.
            if (materialSceneCreated == false) {
                materialSceneCreated = true;
                ConstructScene();
            }

            using (var transaction = api.CreateTransaction(SceneName)) {
                // Assigns the updater to the base-class MaterialUpdater property and initializes
                // it against this same transaction. The MaterialName it exposes is then bound to
                // the sphere below.
                MaterialUpdater = context.Get<IMaterialMapUpdater>();

                MaterialUpdater.Initialize((IInventoryMaterialDataModel)dataModel,
                    null, false, transaction, false, false, null);

                // The instance named ObjectInstanceName was declared in ConstructScene. Here only
                // its attachment and material reference are replaced.
                var instance = new Instance();
                instance.Attached = ObjectName;
                instance.AssignAttribute("material",
                    new Ref {
                        Reference = MaterialUpdater.MaterialName
                    });
                transaction.ModifyInstance(ObjectInstanceName, instance);

                // May return null. Both branches below treat null as having no scene environment.
                var environmentMapper = FindCurrentEnvironmentMapper();

                // In the ProRender branch with no environment mapper, the options are left as they
                // were from earlier renders.
                if (RendererApiProvider.EnableProRender) {
                    var options = new Options();
                    if (environmentMapper != null) {
                        // The physical sky shader is rebuilt from the mapper on every render, so
                        // it follows the current sky settings.
                        if (environmentMapper is EnvironmentMapper envMapper && envMapper.ActiveEnvironmentShader == envMapper.PhysicalSkyShader) {
                            var physicalSkyShader = envMapper.CreatePhysicalSkyShader();
                            // declare on first use, but update on every following use
                            if (physicalSkyShaderCreated) {
                                transaction.ModifyShader(envMapper.PhysicalSkyShader, physicalSkyShader);
                            } else {
                                transaction.DeclareShader(envMapper.PhysicalSkyShader, physicalSkyShader);
                            }

                            physicalSkyShaderCreated = true;
                        } else {
                            // For other environments the mapper's image is passed as an HDRI, with
                            // env_changed set. Without a texture mapper only the environment
                            // function is set.
                            var textureMapper = environmentMapper.TextureMapper;
                            if (textureMapper != null) {
                                options.AssignAttribute("env_hdri", new Ref {
                                    Reference = textureMapper.ImageName
                                });
                                options.AssignAttribute("env_changed", true);
                            }
                        }

                        options.AssignAttribute("environment_function", new Ref {
                            Reference = environmentMapper.ActiveEnvironmentShader
                        });
                        options.AssignAttribute("environment_thumbnail", true);

                        transaction.ModifyOptions(OptionsName, options);
                    }
                } else {
                    // In the non-ProRender path, the options hold only the environment_function
                    // reference.
                    var options = new Options();
                    if (environmentMapper != null) {
                        options.AssignAttribute("environment_function", new Ref {
                            Reference = environmentMapper.ActiveEnvironmentShader
                        });

                        transaction.ModifyAttributes(OptionsName, options);
                    } else {
                        // Built lazily: the embedded .dds resource is written to a temporary file,
                        // which is deleted first if it already exists, and then loaded through the
                        // image manager.
                        if (defaultEnvironmentImage == null) {
                            using (var environmentStream = Assembly.GetAssembly(typeof(DeviceManager)).GetManifestResourceStream(@"Daldarix.UDrive.Drawing.Resources.Environments.PaletteEnv_base.dds")) {
                                string envStreamTempFile = Path.Combine(PathSettings.FolderPaths.TempViz, "x.dds");
                                if (File.Exists(envStreamTempFile)) {
                                    File.Delete(envStreamTempFile);
                                }

                                StreamOperations.WriteStreamToFile(environmentStream, envStreamTempFile);
                                var image = imageManager.LoadImage(envStreamTempFile, new DummyProgressState());

                                defaultEnvironmentImage = TextureMapper.BuildImage(image, false, false);
                                defaultEnvironmentTexture = new Texture() {
                                    Image = "DefaultEnvironmentImage"
                                };
                            }

                            // The spherical environment shader is created only inside the same
                            // null check. It samples DefaultEnvironmentTexture with fixed
                            // intensity, radius, image height, gamma and rotation.
                            defaultEnvironmentShader = new Function {
                                FunctionDecl = "mdl::base::environment_spherical(texture_2d)"
                            };

                            defaultEnvironmentShader.AssignAttribute("tex", new Ref {
                                Reference = "DefaultEnvironmentTexture"
                            });
                            defaultEnvironmentShader.AssignAttribute("intensity", 1f);
                            defaultEnvironmentShader.AssignAttribute("radius", 5f);
                            defaultEnvironmentShader.AssignAttribute("imageheight", 2f);
                            defaultEnvironmentShader.AssignAttribute("gamma", 1f);
                            defaultEnvironmentShader.AssignAttribute("rotation", 0f);
                        }

                        // The cached image, texture and shader are declared under fixed names on
                        // every pass through this branch.
                        transaction.DeclareImage("DefaultEnvironmentImage", defaultEnvironmentImage);
                        transaction.DeclareTexture("DefaultEnvironmentTexture", defaultEnvironmentTexture);
                        transaction.DeclareShader("DefaultEnvironmentShader", defaultEnvironmentShader);

                        options.AssignAttribute("environment_function", new Ref {
                            Reference = "DefaultEnvironmentShader"
                        });
                    }

                    transaction.ModifyAttributes(OptionsName, options);
                }

                // Points the scene at the same camera instance, options and root group names that
                // ConstructScene declared.
                var scene = new Scene();
                scene.CameraInstance = CameraInstanceName;
                scene.Options = OptionsName;
                scene.RootGroup = RootGroupName;

                transaction.ModifyScene(SceneName, scene);
            }

            // Rendering happens after the transaction block has been disposed.
            return DoRenderThumbnail();
        }

        /// <summary>
        /// transform the sphere mesh according to the perspective camera transform, so that the texture coordinates are applied accordingly
        /// </summary>
        public override void ConstructScene() {
            // The first argument, (0,1,0), matches the translation given to the sphere below, so
            // the camera is aimed at the sphere's centre.
            var cameraTransform = Matrix34.PolarCamera(new Float3(0f, 1f, 0f), 4.0f, 0.1f, 0.3f, (float)Math.PI);

            // fovY is π/6 (30°). The UV projection uses 0.75 of it, 22.5°, with aspect 1, near 0
            // and far 100, while the camera's focal length below is derived from the full 30°.
            var fovY = Constants.PI / 6f;
            var projection = Matrix44.PerspectiveFov(fovY * 0.75f, 1f, 0f, 100f);

            var meshData = new ProceduralSphereData(1f);
            // The rotation is the identity and the translation is (0,1,0), so the sphere is lifted
            // by one unit. Because of this shift, the instance transform is left as the identity.
            meshData.Transform = new Matrix34(new Float3(1f, 0f, 0f), new Float3(0f, 1f, 0f), new Float3(0f, 0f, 1f), new Float3(0f, 1f, 0f)); // shift up to compensate for shadow plane & thumbnail preview cutting off bottom shadow

            var mesh = ProceduralMeshCreator.GenerateProcedural(ProceduralMeshType.Sphere, meshData);

            // transform sphere according to perspective camera transform, so that the texture coordinate are applied accordingly
            var textureViewTransform = cameraTransform;
            // Negates the b axis of the view transform used only for the UV projection. The camera
            // instance still receives cameraTransform itself.
            textureViewTransform.b = textureViewTransform.b * -1f;

            // The inverted view transform times the projection maps vertices to screen space.
            // BuildTextureCoordinates uses this to write the mesh UVs, and set 0's Tex2 is what is
            // passed to the renderer.
            var xformProjection = new TextureCoordinateMappingPerspective(textureViewTransform.Invert().ToMatrix44() * projection);

            MeshOperator.BuildTextureCoordinates(mesh, xformProjection);

            var api = RendererApiProvider.RendererApi;

            // Everything declared in this transaction is committed explicitly at the end of the
            // block.
            using (var transaction = api.CreateTransaction(SceneName)) {
                var triangleMesh = new TriangleMesh();
                triangleMesh.Faces = mesh.Faces;
                triangleMesh.Vertices = mesh.Vertices;
                triangleMesh.Normals = mesh.Normals;
                triangleMesh.UVs = mesh.TextureCoordinates[0].Tex2;

                // ObjectName and ObjectInstanceName are the names RenderThumbnail later reuses
                // when it rebinds the material.
                transaction.DeclareTriangleMesh(ObjectName, triangleMesh);

                var objectInstance = new Instance();
                objectInstance.Attached = ObjectName;

                transaction.DeclareInstance(ObjectInstanceName, objectInstance);

                var instanceTransform = new InstanceTransform();
                instanceTransform.Transform = Matrix34.Identity;

                transaction.SetInstanceTransform(ObjectInstanceName, instanceTransform);

                var camera = new Camera();
                camera.BackplateLensEffectsEnabled = false;
                camera.BackplateTonemappingEnabled = false;
                camera.Aperture = 0.024f;
                camera.Aspect = 1.0;
                // The focal length assumes a 0.012 half-height: 0.012 / tan(15°) ≈ 0.012 / 0.268 ≈
                // 0.0448.
                camera.FocalLength = 0.012f / (float)Math.Tan(fovY / 2f);
                camera.Orthographic = false;
                camera.ResolutionX = THUMBNAIL_RESOLUTION;
                camera.ResolutionY = THUMBNAIL_RESOLUTION;
                // The mip_ and tm_ attributes set up photographic tone mapping with gamma 2.2, ISO
                // 100 and no vignetting.
                camera.AssignAttribute("mip_whitepoint", Color3F.White);
                camera.AssignAttribute("mip_vignetting", 0f);
                camera.AssignAttribute("mip_crush_blacks", 0f);
                camera.AssignAttribute("mip_burn_highlights", 1f);
                camera.AssignAttribute("mip_saturation", 1f);
                camera.AssignAttribute("mip_gamma", 2.2f);
                camera.AssignAttribute("mip_cm2_factor", 1f);
                camera.AssignAttribute("mip_film_iso", 100f);
                camera.AssignAttribute("mip_camera_shutter", 1f);
                camera.AssignAttribute("mip_f_number", 1f);
                camera.AssignAttribute("tm_tonemapper", "mia_exposure_photographic");
                camera.AssignAttribute("iray_internal_tonemapper", true);
                transaction.DeclareCamera(CameraName, camera);

                var cameraInstance = new Instance();
                cameraInstance.Attached = CameraName;

                transaction.DeclareInstance(CameraInstanceName, cameraInstance);

                var cameraInstanceTransform = new InstanceTransform();
                cameraInstanceTransform.Transform = cameraTransform;

                transaction.SetInstanceTransform(CameraInstanceName, cameraInstanceTransform);

                // The hierarchy is root group → GroupName → sphere instance, with the camera
                // instance also attached directly to the root.
                var group = new Group();
                group.Attached.Add(ObjectInstanceName);

                // declare group
                transaction.DeclareGroup(GroupName, group);

                var rootGroup = new Group();
                rootGroup.Attached.Add(GroupName);
            rootGroup.Attached.Add(CameraInstanceName);
                rootGroup.AssignAttribute("visible", true);

                // declare group
                transaction.DeclareGroup(RootGroupName, rootGroup);

                // Sampling stops at 20 samples or a time limit of 2. Since the denoiser start
                // iteration is also 20, denoising starts at the last allowed sample.
                var options = new Options();
                options.AssignAttribute("iray_environment_resolution_x", 64);
                options.AssignAttribute("iray_environment_resolution_y", 32);
                options.AssignAttribute("progressive_rendering_max_samples", 20);
                options.AssignAttribute("progressive_rendering_max_time", 2);
                options.AssignAttribute("post_denoiser_available", true);
                options.AssignAttribute("post_denoiser_enabled", true);
                options.AssignAttribute("post_denoiser_start_iteration", 20);
                options.AssignAttribute("filter", 2);

                options.AssignAttribute("radius", 1.5f);
                options.AssignAttribute("matte_area_lights_visible", true);
                options.AssignAttribute("force_builtin_bump_linear_gamma", true);

                // RenderThumbnail later changes these options under the same OptionsName for each
                // environment.
                transaction.DeclareOptions(OptionsName, options);

                var scene = new Scene();
                scene.CameraInstance = CameraInstanceName;
                scene.Options = OptionsName;
                scene.RootGroup = RootGroupName;

                transaction.DeclareScene(SceneName, scene);

                transaction.Commit();
            }

            // The renderer and the render target are kept in base-class properties for the render
            // step. The target is sized to match the camera resolution.
            SceneRenderer = api.CreateRenderer(SceneName, api.Name, true, SceneName);

            RenderTarget = api.CreateRenderTarget(RenderTargetOptions.Default, SceneName);
            RenderTarget.SetSize(THUMBNAIL_RESOLUTION, THUMBNAIL_RESOLUTION);
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Clears both flags after the base shutdown, so the next RenderThumbnail rebuilds the
        /// scene and declares the physical sky shader again rather than modifying it.
        /// </summary>
        protected override void ShutdownScene() {
            base.ShutdownScene();

            materialSceneCreated = false;
            physicalSkyShaderCreated = false;
        }

        #endregion Protected Methods
    }
}
