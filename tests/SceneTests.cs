/*
 * Exercises the viewport rendering layer through a ModuleHost that each test creates and disposes,
 * with its store, current document, user settings, project and camera. The first group checks how
 * the render view manager declares the scene, options, camera, environment and the two world
 * groups in the store. It also checks how content changes are queued and written as one batch by
 * the delayed batch operator, and how project and setting changes become option updates. The
 * second group checks render targets: resolution, stereo, descaling and toon settings, texture
 * assets, frame copies and resolution saving. Store.Version counts store writes and the slow-frame
 * count counts queued changes, so tests read both before and after an action to see whether
 * anything reached the renderer.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Daldarix.Common.Base.Types;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.DataModel.DataProvider;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Interfaces.Raytrace.Data;
using Daldarix.Common.Interfaces.System;
using Daldarix.Common.Interfaces.Threading;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.Raytrace.Drawing.Viewer.View;
using Daldarix.Raytrace.RendererApi.Mapper;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Daldarix.Raytrace.RendererInterface;
using Xunit;

namespace Daldarix.Raytrace.Drawing.Viewer.Tests
{
    public class SceneTests
    {
        // Maps the document into the renderer as the session does, then declares the viewport scene.
        private static RenderViewManager StartScene(ModuleHost module)
        {
            var store = module.Store;
            // The document manager is initialized before the view manager so that the instances of
            // the current model set and scene are mapped before the view manager declares groups
            // holding them; the first test compares those groups with GetInstancesOf.
            module.Get<IRendererDocumentManager>().Initialize(module.Currents);
            var manager = (RenderViewManager)module.Get<IRenderViewManager>();
            manager.Initialize(module.Currents);
            return manager;
        }

        /// <summary>
        /// The interfaces are cast to their concrete classes so tests can reach members such as
        /// GetInstancesOf, ExecuteInvocations and SlowFrameCount.
        /// </summary>
        private static SceneContents Contents(ModuleHost module) => (SceneContents)module.Get<ISceneContents>();

        private static DelayedBatchOperator Batches(ModuleHost module) => (DelayedBatchOperator)module.Get<IDelayedBatchOperator>();

        /// <summary>
        /// Each change that queues a renderer update raises this count by one, so a difference
        /// between two readings counts the queued changes, and no difference shows that a change
        /// was ignored.
        /// </summary>
        private static int SlowFrames(ModuleHost module) => ((SlowFrameManager)module.Get<ISlowFrameManager>()).SlowFrameCount;

        private static Group GroupOf(ModuleHost module, string name) => module.Store.Get<Group>(name);

        private static object OptionOf(ModuleHost module, RenderViewManager manager, string name)
        {
            object value;
            // Returns null when the options node lacks the attribute, which lets tests assert that
            // an option was never written; the options node exists only after Initialize, as the
            // null check before Initialize in ProjectAndUserSettingChangesUpdateOptions shows.
            return module.Store.Get<Options>(manager.OptionsName).Attributes.TryGetValue(name, out value) ? value : null;
        }

        private static RenderTargets StartTargets(ModuleHost module, int width, int height)
        {
            var store = module.Store;
            // The resolution is set before InitializeTargets because the target is created at the
            // settings' resolution; stereo and toon settings on the camera must likewise be set
            // before this helper is called.
            module.Get<IResolutionSettings>().Resolution = new Int2(width, height);
            var targets = (RenderTargets)module.Get<IRenderTargets>();
            targets.InitializeTargets();
            return targets;
        }

        private static List<string> Notifications(INotifyPropertyChanged source)
        {
            var names = new List<string>();
            // The returned list fills as events arrive, so subscribing after setup keeps the
            // notifications raised while the targets were created out of the list.
            source.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            return names;
        }

        // Job 6: Initialize declares options, camera, environment, cut planes, both world groups, root group and scene, all linked by name.
        [Fact]
        public void InitializeDeclaresTheViewportScene()
        {
            using (var module = new ModuleHost())
            {
                var manager = StartScene(module);
                var contents = Contents(module);

                var scene = module.Store.Get<Scene>(manager.SceneName);
                Assert.Equal(manager.OptionsName, scene.Options);
                Assert.Equal(manager.RootGroupName, scene.RootGroup);
                Assert.Equal(manager.ViewportCamera.CameraInstance, scene.CameraInstance);
                Assert.NotNull(module.Store.Get<Camera>(module.Store.Get<Instance>(scene.CameraInstance).Attached));
                // Root group members are compared in order: model set group, scene group, then the
                // camera instance.
                Assert.Equal(new[] { manager.ModelSetGroupName, manager.SceneGroupName, scene.CameraInstance },
                    GroupOf(module, manager.RootGroupName).Attached);
                var modelSetGroup = GroupOf(module, manager.ModelSetGroupName);
                Assert.Equal(contents.GetInstancesOf(module.ModelSet), modelSetGroup.Attached);
                // The host's model set maps to two instances and its scene to one, so these counts
                // pin down the mapping the groups were built from.
                Assert.Equal(2, modelSetGroup.Attached.Count);
                Assert.Equal(true, modelSetGroup.Attributes["shadow_cast"]);
                // The decals attribute is absent until a decal arrives;
                // InstanceChangesBecomeOneBatch shows it written as a whole list afterwards.
                Assert.False(modelSetGroup.Attributes.ContainsKey("decals"));
                Assert.Equal(contents.GetInstancesOf(module.Scene), GroupOf(module, manager.SceneGroupName).Attached);
                Assert.Single(GroupOf(module, manager.SceneGroupName).Attached);
                Assert.Equal(manager.EnvironmentName, ((Ref)OptionOf(module, manager, "environment_function")).Reference);
                Assert.NotNull(module.Store.Get<Function>(manager.EnvironmentName));
                Assert.NotNull(OptionOf(module, manager, "cutting_planes"));
                Assert.Equal(1.5f, OptionOf(module, manager, "radius"));
            }
        }

        // Job 6: the declared options follow the renderer's sample count branch, instancing, shadow terminator and project samplers.
        [Theory]
        [InlineData(RenderingMethodEnum.Iray, true, 7)]
        [InlineData(RenderingMethodEnum.IRT, false, 9)]
        [InlineData(RenderingMethodEnum.Photoreal, false, 0)]
        public void InitializeWritesOptionsFromSettingsAndProject(RenderingMethodEnum renderer, bool flags, int samples)
        {
            using (var module = new ModuleHost())
            {
                // Both sample counts are set so each case shows which one is read: Iray gives 7,
                // IRT gives 9, and Photoreal uses neither and gets 0.
                module.UserSettings.RendererSelection = renderer;
                module.UserSettings.IraySampleCount = 7;
                module.UserSettings.IRTSampleCount = 9;
                module.UserSettings.InstancingEnabled = flags;
                module.UserSettings.ShadowTerminatorForceOn = flags;
                module.Project.EnableCausticSampling = flags;
                module.Project.EnableRefractBackplate = !flags;
                var manager = StartScene(module);

                Assert.Equal(samples, manager.GetSampleCount());
                Assert.Equal(samples, OptionOf(module, manager, "progressive_rendering_max_samples"));
                // With instancing off the option is not written at all, so OptionOf returns null
                // rather than a value such as "off".
                Assert.Equal(flags ? "on" : null, OptionOf(module, manager, "iray_instancing"));
                Assert.Equal(flags ? "on" : "user", OptionOf(module, manager, "shadow_terminator_offset_mode"));
                Assert.Equal(flags, OptionOf(module, manager, "iray_caustic_sampler"));
                Assert.Equal(!flags, OptionOf(module, manager, "refract_backplate"));
                // Architectural sampling is never enabled here, so every case must write false.
                Assert.Equal(false, OptionOf(module, manager, "iray_architectural_sampler"));
            }
        }

        // Job 6: inserts and deletes of the built containers are queued and written as one batch; others are ignored; decals are rewritten whole.
        [Fact]
        public void InstanceChangesBecomeOneBatch()
        {
            using (var module = new ModuleHost())
            {
                var manager = StartScene(module);
                var contents = Contents(module);
                var models = contents.GetInstancesOf(module.ModelSet).ToList();
                var prop = contents.GetInstancesOf(module.Scene).Single();
                // Version and slow-frame count are read after StartScene so only the changes below
                // are measured.
                var version = module.Store.Version;
                var slow = SlowFrames(module);

                contents.Insert(module.ModelSet, "added", null);
                contents.Insert(module.Scene, "addedProp", null);
                contents.Insert(module.ModelSet, null, "decal1");
                contents.Delete(module.ModelSet, models[0], null);
                contents.Insert(new ModelSetDataModel(), "stray", null);
                Assert.Equal(version, module.Store.Version);
                // Five calls but four queued changes: the insert into a fresh ModelSetDataModel
                // belongs to neither current container, so it queues nothing, and the store
                // version is still unchanged because nothing is written until the batch runs.
                Assert.Equal(slow + 4, SlowFrames(module));

                Batches(module).ExecuteInvocations();
                // Running the batch writes all queued group changes in one store write, so the
                // version rises by exactly one.
                Assert.Equal(version + 1, module.Store.Version);
                var modelSetGroup = GroupOf(module, manager.ModelSetGroupName);
                // models[0] was deleted and "added" is appended after the surviving instance, so
                // membership keeps order and new instances go last.
                Assert.Equal(new[] { models[1], "added" }, modelSetGroup.Attached);
                // The decals attribute holds the full current decal list of the model set, here
                // only "decal1".
                Assert.Equal(new[] { "decal1" }, (string[])modelSetGroup.Attributes["decals"]);
                Assert.Equal(true, modelSetGroup.Attributes["visible"]);
                Assert.Equal(new[] { prop, "addedProp" }, GroupOf(module, manager.SceneGroupName).Attached);

                // A decal of the scene container writes nothing; a removed model-set decal empties the list.
                contents.Insert(module.Scene, null, "sceneDecal");
                Batches(module).ExecuteInvocations();
                // The version stays at one above the snapshot, so the scene-container decal
                // produced no store write.
                Assert.Equal(version + 1, module.Store.Version);
                contents.Delete(module.ModelSet, null, "decal1");
                Batches(module).ExecuteInvocations();
                // Deleting the only decal writes an empty array rather than removing the
                // attribute, and group membership is left as it was.
                Assert.Empty((string[])GroupOf(module, manager.ModelSetGroupName).Attributes["decals"]);
                Assert.Equal(new[] { models[1], "added" }, GroupOf(module, manager.ModelSetGroupName).Attached);
            }
        }

        // Job 6: a new current model set or scene rebuilds only its group, drops queued changes, and stops tracking the old container.
        [Fact]
        public void CurrentModelSetAndSceneChangesRebuildTheirGroups()
        {
            using (var module = new ModuleHost())
            {
                var manager = StartScene(module);
                var contents = Contents(module);
                var sceneAttached = GroupOf(module, manager.SceneGroupName).Attached.ToList();
                var modelSet = new ModelSetDataModel();
                modelSet.Models.Add(module.NewModel("a"));
                modelSet.Models.Add(module.NewModel("b"));
                // The decal is added to the new set before it becomes current; the rebuild picks
                // it up, as the decals assertion below shows.
                contents.Insert(modelSet, null, "nd");
                // This insert is queued for the old model set before the switch, so it tests that
                // the rebuild discards queued changes.
                contents.Insert(module.ModelSet, "late", null);
                var version = module.Store.Version;

                // The document manager maps the new set's models, then the view manager rebuilds the group from them.
                module.Currents.CurrentModelSet = modelSet;
                // Two store writes: one when the document manager maps the new set's models and
                // one when the view manager rebuilds the model set group.
                Assert.Equal(version + 2, module.Store.Version);
                var modelSetGroup = GroupOf(module, manager.ModelSetGroupName);
                var mapped = contents.GetInstancesOf(modelSet).ToArray();
                Assert.Equal(2, mapped.Length);
                Assert.Equal(mapped, modelSetGroup.Attached);
                Assert.Equal(new[] { "nd" }, (string[])modelSetGroup.Attributes["decals"]);
                // The scene group is compared with its members from before the switch, so a model
                // set change leaves it untouched.
                Assert.Equal(sceneAttached, GroupOf(module, manager.SceneGroupName).Attached);

                // The queued insert for the old model set is dropped, and the old set is no longer tracked.
                Batches(module).ExecuteInvocations();
                var slow = SlowFrames(module);
                contents.Insert(module.ModelSet, "old", null);
                Batches(module).ExecuteInvocations();
                Assert.Equal(slow, SlowFrames(module));
                // Running the batch after the rebuild writes nothing and "late" never appears, and
                // the later insert into the old set raises no slow frame, so the old set is no
                // longer followed.
                Assert.Equal(version + 2, module.Store.Version);
                Assert.Equal(mapped, GroupOf(module, manager.ModelSetGroupName).Attached);

                // A camera change rebuilds nothing; a scene change rebuilds the scene group.
                module.Currents.CurrentCamera = new CameraDataModel();
                // A new current camera leaves the store version unchanged, so no group is rebuilt.
                Assert.Equal(version + 2, module.Store.Version);
                var scene = new SceneDataModel();
                scene.Props.Add(module.NewModel("p"));
                module.Currents.CurrentScene = scene;
                var prop = contents.GetInstancesOf(scene).Single();
                Assert.Equal(new[] { prop }, GroupOf(module, manager.SceneGroupName).Attached);
                Assert.Equal(mapped, GroupOf(module, manager.ModelSetGroupName).Attached);
                // Inserting into the new scene is followed, so the rebuild also starts tracking
                // the new container.
                contents.Insert(scene, "p2", null);
                Batches(module).ExecuteInvocations();
                Assert.Equal(new[] { prop, "p2" }, GroupOf(module, manager.SceneGroupName).Attached);
            }
        }

        // Job 6: an instance removed and inserted again within one batch stays, and a rebuild of the other group keeps the queued changes.
        [Fact]
        public void QueuedChangesSurviveAReinsertAndTheOtherGroupsRebuild()
        {
            using (var module = new ModuleHost())
            {
                var manager = StartScene(module);
                var contents = Contents(module);
                var prop = contents.GetInstancesOf(module.Scene).Single();
                // Deleting and reinserting the same prop within one batch must leave it in the
                // group; only the final state of the queued changes is written.
                contents.Delete(module.Scene, prop, null);
                contents.Insert(module.Scene, prop, null);
                contents.Insert(module.Scene, "queued", null);
                // Rebuilding the model set group here must not discard the scene group's queued
                // changes, which the final assertion checks in order.
                module.Currents.CurrentModelSet = new ModelSetDataModel();

                Batches(module).ExecuteInvocations();
                Assert.Equal(new[] { prop, "queued" }, GroupOf(module, manager.SceneGroupName).Attached);
            }
        }

        // Job 6: project and user-setting changes become option updates only after Initialize, and follow a newly loaded project.
        [Fact]
        public void ProjectAndUserSettingChangesUpdateOptions()
        {
            using (var module = new ModuleHost())
            {
                // The manager is taken without StartScene, so no options node exists yet and
                // changes made before Initialize have nowhere to go.
                var manager = (RenderViewManager)module.Get<IRenderViewManager>();
                var settings = module.UserSettings;
                settings.EnableProgressiveRenderingFiltering = true;
                module.Project.EnableCausticSampling = true;
                Assert.Null(module.Store.Get(manager.OptionsName));

                manager.Initialize(module.Currents);
                Assert.Equal(true, OptionOf(module, manager, "iray_caustic_sampler"));
                // Filtering was turned on before Initialize, yet the option is absent afterwards,
                // so Initialize does not write this setting; only the later change writes false.
                Assert.Null(OptionOf(module, manager, "progressive_rendering_filtering"));
                module.Project.EnableArchitecturalSampling = true;
                module.Project.EnableRefractBackplate = true;
                module.Project.EnableCausticSampling = false;
                settings.EnableProgressiveRenderingFiltering = false;
                settings.ProgressiveRenderingFrames = 33;
                settings.DegrainBlurDifference = 0.5f;
                // Each project or setting change writes its option at once, without a batch run,
                // so the assertions can follow the assignments directly.
                Assert.Equal(true, OptionOf(module, manager, "iray_architectural_sampler"));
                Assert.Equal(true, OptionOf(module, manager, "refract_backplate"));
                Assert.Equal(false, OptionOf(module, manager, "iray_caustic_sampler"));
                Assert.Equal(false, OptionOf(module, manager, "progressive_rendering_filtering"));
                Assert.Equal(33, OptionOf(module, manager, "iray_black_pixel_filtering_max_frame"));
                Assert.Equal(2, OptionOf(module, manager, "iray_degrain_filtering_radius"));
                Assert.Equal(0.5f, OptionOf(module, manager, "iray_degrain_filtering_blur_difference"));

                // After a project swap only the new project's changes reach the options.
                var project = new ProjectDataModel();
                ((DataProvider)module.Get<IDataProvider>()).Project = project;
                module.Project.EnableRefractBackplate = false;
                project.EnableCausticSampling = true;
                // The write through the old project leaves refract_backplate true, while the write
                // to the new project reaches iray_caustic_sampler, so only the new project is
                // followed.
                Assert.Equal(true, OptionOf(module, manager, "refract_backplate"));
                Assert.Equal(true, OptionOf(module, manager, "iray_caustic_sampler"));
            }
        }

        // Job 6: Shutdown deletes every node Initialize declared, runs once, and unhooks the content, currents and camera events.
        [Fact]
        public void ShutdownDeletesWhatWasDeclared()
        {
            using (var module = new ModuleHost())
            {
                var manager = StartScene(module);
                var contents = Contents(module);
                // This query is lazy and is enumerated after Shutdown; the containers are not
                // changed in between, so it still lists the document manager's instances.
                var documentNodes = contents.GetInstancesOf(module.ModelSet).Concat(contents.GetInstancesOf(module.Scene));

                manager.Shutdown();
                // After Shutdown the store holds only the document manager's instance nodes, so
                // every node the view manager declared was deleted.
                Assert.Equal(documentNodes.OrderBy(n => n), module.Store.Names.OrderBy(n => n));
                var version = module.Store.Version;
                var slow = SlowFrames(module);
                // A second Shutdown must do nothing, and the content, currents and camera changes
                // that follow must neither write to the store nor queue frames.
                manager.Shutdown();
                contents.Insert(module.ModelSet, "late", null);
                module.Currents.CurrentModelSet = new ModelSetDataModel();
                module.Camera.CameraMatrix = Matrix34.Compose(new Float3(0, 0, 1), new Float3(1, 1, 1), Float3.Origin);
                Batches(module).ExecuteInvocations();
                Assert.Equal(version, module.Store.Version);
                Assert.Equal(slow, SlowFrames(module));
            }
        }

        // Job 7: the target is created at the settings' resolution and follows a resolution change, with notifications.
        [Fact]
        public void TargetFollowsTheResolution()
        {
            using (var module = new ModuleHost())
            {
                var targets = StartTargets(module, 640, 480);
                var target = targets.NormalModeTarget;
                Assert.True(targets.IsInitialized);
                // Width and height are compared as one array so a failure shows both values.
                Assert.Equal(new[] { 640, 480 }, new[] { target.Width, target.Height });
                // The viewport information reports the same size as the target, so it is fed from
                // the same resolution.
                Assert.Equal(new Int2(640, 480), module.Get<IViewportInformation>().CurrentSize);
                Assert.Equal(new Int2(640, 480), targets.CurrentPixelDimensions);
                Assert.NotNull(targets.NormalModeCopy);

                var names = Notifications(targets);
                // The existing target object is resized in place, which is why the earlier
                // reference sees 800 by 600.
                module.Get<IResolutionSettings>().Resolution = new Int2(800, 600);
                Assert.Equal(new[] { 800, 600 }, new[] { target.Width, target.Height });
                Assert.Equal(new Int2(800, 600), targets.CurrentPixelDimensions);
                Assert.Contains("CurrentSize", names);
                Assert.Contains("CurrentPixelDimensions", names);
            }
        }

        // Job 7: any stereo mode turns stereo on (two layers); only FourX4 halves the height, by integer division.
        [Theory]
        [InlineData(CameraStereoTypes.None, false, 1081)]
        [InlineData(CameraStereoTypes.Mono, true, 1081)]
        [InlineData(CameraStereoTypes.FourX4, true, 540)]
        public void StereoModeSetsStereoAndHeight(CameraStereoTypes mode, bool stereo, int height)
        {
            using (var module = new ModuleHost())
            {
                module.Camera.StereoMode = mode;
                // The odd height 1081 makes the integer division visible: FourX4 gives 1081 / 2 =
                // 540, while other modes keep 1081.
                var targets = StartTargets(module, 1920, 1081);
                Assert.Equal(stereo, targets.NormalModeTarget.Stereo);
                // A stereo target has two layers for canvas 0, a mono one has one.
                Assert.Equal(stereo ? 2 : 1, targets.LayerCount(0));
                Assert.Equal(height, targets.NormalModeTarget.Height);
                Assert.Equal(new Int2(1920, height), targets.CurrentSize);
            }
        }

        // Job 7: a resolution that gives the same target size and an unchanged descaling notify nothing; descaling below 1 is clamped to 1.
        [Fact]
        public void ResizeAndDescalingNotifyOnlyRealChanges()
        {
            using (var module = new ModuleHost())
            {
                module.Camera.StereoMode = CameraStereoTypes.FourX4;
                var targets = StartTargets(module, 640, 481);
                var names = Notifications(targets);
                var resolution = module.Get<IResolutionSettings>();
                // With FourX4, 481 / 2 and 480 / 2 both give 240, so the target size does not
                // change and no property change is raised.
                resolution.Resolution = new Int2(640, 480);
                Assert.Empty(names);
                Assert.Equal(240, targets.NormalModeTarget.Height);

                targets.Descaling = 2;
                Assert.Equal(2, targets.NormalModeTarget.Descaling);
                // Pixel dimensions are the target size divided by the descaling: 640 / 2 = 320 and
                // 240 / 2 = 120.
                Assert.Equal(new Int2(320, 120), targets.CurrentPixelDimensions);
                Assert.Equal(new[] { "CurrentPixelDimensions" }, names);
                targets.Descaling = 2;
                // Setting the same descaling again raises no notification, so the list still holds
                // one entry.
                Assert.Single(names);
                targets.Descaling = 0;
                // Zero is clamped to 1, which is a change from 2 and adds the second notification.
                Assert.Equal(1, targets.Descaling);
                Assert.Equal(1, targets.NormalModeTarget.Descaling);
                targets.Descaling = -3;
                Assert.Equal(1, targets.Descaling);
                // -3 is also clamped to 1, which equals the current value, so no third
                // notification is raised.
                Assert.Equal(2, names.Count);
            }
        }

        // Job 7: the camera's toon settings are copied onto the target, which then renders the edge canvas too.
        [Fact]
        public void ToonSettingsReachTheTarget()
        {
            using (var module = new ModuleHost())
            {
                module.Camera.ToonEnabled = true;
                module.Camera.ToonBaseCanvas = RenderLayers.Irradiance;
                module.Camera.ToonEdgeColor = new Color4(1f, 0.5f, 0.25f, 1f);
                module.Camera.ToonDetailLevel = 0.25f;
                var target = StartTargets(module, 64, 32).NormalModeTarget;
                Assert.True(target.ToonEnabled);
                Assert.Equal(RenderLayers.Irradiance, target.ToonBaseCanvas);
                Assert.Equal(0.5f, target.ToonEdgeColor.g);
                Assert.Equal(0.25f, target.ToonDetailLevel);
                // With toon enabled the target has five canvases;
                // TextureAssetsFollowTheTargetLayout shows index 4 exists only while toon is on.
                Assert.Equal(5, target.CanvasCount);
            }
        }

        // Job 7: GetTextureAsset rejects out-of-range indices, reuses entries, and drops entries the target no longer has.
        [Fact]
        public void TextureAssetsFollowTheTargetLayout()
        {
            using (var module = new ModuleHost())
            {
                var targets = StartTargets(module, 64, 32);
                var target = targets.NormalModeTarget;
                // Both indices are checked against the target layout: canvas -1, canvas equal to
                // CanvasCount, layer -1 and layer 1 on a mono target all return null.
                Assert.Null(targets.GetTextureAsset(-1, 0));
                Assert.Null(targets.GetTextureAsset(targets.CanvasCount, 0));
                Assert.Null(targets.GetTextureAsset(0, -1));
                Assert.Null(targets.GetTextureAsset(0, 1));
                var first = targets.GetTextureAsset(0, 0);
                Assert.NotNull(first);
                // Repeated requests for the same canvas and layer return the same cached object.
                Assert.Same(first, targets.GetTextureAsset(0, 0));

                target.Stereo = true;
                var right = targets.GetTextureAsset(0, 1);
                Assert.NotNull(right);
                // Turning stereo on adds layer 1 but keeps the layer 0 entry.
                Assert.Same(first, targets.GetTextureAsset(0, 0));
                target.Stereo = false;
                Assert.Null(targets.GetTextureAsset(0, 1));
                Assert.Same(first, targets.GetTextureAsset(0, 0));
                target.Stereo = true;
                // After stereo is turned off the layer 1 entry is dropped, so turning it on again
                // creates a new asset rather than reusing the old one.
                Assert.NotSame(right, targets.GetTextureAsset(0, 1));

                target.ToonEnabled = true;
                // Index 4 is the canvas toon adds; turning toon off drops it, and turning it on
                // again creates a new asset, while canvas 0 keeps its entry.
                var last = targets.GetTextureAsset(4, 0);
                Assert.NotNull(last);
                target.ToonEnabled = false;
                Assert.Null(targets.GetTextureAsset(4, 0));
                Assert.Same(first, targets.GetTextureAsset(0, 0));
                target.ToonEnabled = true;
                Assert.NotSame(last, targets.GetTextureAsset(4, 0));
            }
        }

        // Job 7: each copy stores the target's pixels and counts a frame; skipped copies and copies after Shutdown count nothing.
        [Fact]
        public void FrameCopiesAreCounted()
        {
            using (var module = new ModuleHost())
            {
                var api = module.Get<IRendererApiManager>();
                var store = module.Store;
                var copier = module.Get<ICopiedRenderTargetProvider>();
                // The target is created directly through the renderer API, so it is separate from
                // the one RenderTargets owns.
                var target = api.RendererApi.CreateRenderTarget(Daldarix.Common.Interfaces.Raytrace.RenderTargetOptions.Default);
                target.SetSize(4, 2);
                // Bytes 1 to 32 fill a 4 by 2 target at four bytes per pixel, so a copy that drops
                // or shifts pixels fails the comparison.
                var pixels = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
                Marshal.Copy(pixels, 0, target.GetData(0, 0), pixels.Length);
                // The frame count is -1 before any copy, so the first copy brings it to 0.
                Assert.Equal(-1, copier.FrameCount);

                // A null source is skipped and does not count a frame.
                copier.CopyFromRenderTarget(null);
                Assert.Equal(-1, copier.FrameCount);
                copier.CopyFromRenderTarget(target);
                Assert.Equal(0, copier.FrameCount);
                var copied = new byte[32];
                Marshal.Copy(copier.RenderTargetBuffer.GetData(0, 0), copied, 0, copied.Length);
                // The copy holds the same bytes as the source target, read back through its own
                // buffer.
                Assert.Equal(pixels, copied);
                Assert.Equal(4, copier.RenderTargetBuffer.Width);
                copier.CopyFromRenderTarget(target);
                Assert.Equal(1, copier.FrameCount);

                copier.Shutdown();
                // Shutdown releases the copy buffer, and later copies are ignored, so the count
                // stays at 1.
                Assert.Null(copier.RenderTargetBuffer);
                copier.CopyFromRenderTarget(target);
                Assert.Equal(1, copier.FrameCount);
            }
        }

        // Job 7: Shutdown disposes the target and shuts the frame copy down, leaving 0x0 pixel dimensions.
        [Fact]
        public void ShutdownReleasesTargetAndCopy()
        {
            using (var module = new ModuleHost())
            {
                var targets = StartTargets(module, 64, 32);
                var target = targets.NormalModeTarget;
                var copy = targets.NormalModeCopy;
                targets.Shutdown();
                Assert.Null(targets.NormalModeTarget);
                Assert.Null(targets.NormalModeCopy);
                // The frame copy held by the targets is shut down with them, so its buffer is
                // released too.
                Assert.Null(copy.RenderTargetBuffer);
                // The disposed target reports width 0, while CurrentSize keeps the last requested
                // 64 by 32 and pixel dimensions fall to 0 by 0.
                Assert.Equal(0, target.Width);
                Assert.Equal(new Int2(0, 0), targets.CurrentPixelDimensions);
                Assert.Equal(new Int2(64, 32), targets.CurrentSize);
            }
        }

        // Job 7: ResolutionSettings starts from the user's small-mode resolution and Save writes it back and saves the settings file.
        [Fact]
        public void SaveWritesSmallModeResolution()
        {
            using (var module = new ModuleHost())
            {
                module.UserSettings.SmallModeResolution = 300;
                var settings = module.Get<IResolutionSettings>();
                Assert.Equal(300, settings.SmallModeResolution);
                settings.SmallModeResolution = 256;
                // A change on the resolution settings is not written back to the user settings
                // until Save is called.
                Assert.Equal(300, module.UserSettings.SmallModeResolution);

                settings.Save();
                Assert.Equal(256, module.UserSettings.SmallModeResolution);
                // Save also writes the settings file, which stores the value as a
                // "SmallModeResolution=256" line.
                Assert.Contains("SmallModeResolution=256", File.ReadAllLines(module.UserSettings.FilePath));
            }
        }
    }
}
