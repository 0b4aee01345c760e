/*
 * Keeps a renderer scene in step with the project's current model set and scene by declaring
 * options, camera, environment, cutting planes, two content groups, a root group and a scene node
 * through viewport transactions. Initialize builds everything and must run before the event
 * handlers do any work, since they all check isInitialized; Shutdown tears it down in the reverse
 * direction. Instance inserts and deletes from the scene contents are queued in toInsert and
 * toRemove and applied later in one batch by HandleGroupContents. Project and user-setting
 * property changes are forwarded as small option updates. ResolutionSettings is a separate
 * bindable holder whose small-mode value is written back to user settings only on Save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Practices.ObjectBuilder;
using Daldarix.Common.Base.General;
using Daldarix.Common.Base.Types;
using Daldarix.Common.DataModel.Currents;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.DataModel.DataModels.Interfaces;
using Daldarix.Common.DataModel.Interfaces;
using Daldarix.Common.DataModel.DataProvider;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Common.Interfaces.System;
using Daldarix.Common.Interfaces.Threading;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.Common.Interfaces.Raytrace.Data;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Daldarix.ObjectPanarchy.Panarchy;
using Daldarix.Common.Graphics.Interfaces.Asset;
using Daldarix.Common.Interfaces.Progress;
using Daldarix.Common.Interfaces.IO;
using Daldarix.Common.Base.Diagnostics;

namespace Daldarix.Raytrace.Drawing.Viewer.View
{
    public class RenderViewManager : DispatcherObject, IRenderViewManager, ISceneSetupNamesSource, IBuilderAware
    {
        /// <summary>
        /// Pending group edits, filled by the scene-contents handlers and drained by
        /// HandleGroupContents; BuildWorldGroup also prunes them when a container's group is
        /// rebuilt.
        /// </summary>
        private readonly List<InstanceEntry> toInsert = new List<InstanceEntry>();
        private readonly List<InstanceEntry> toRemove = new List<InstanceEntry>();
        private readonly IContext viewContext;
        private readonly ISceneContents _sceneContents;
        private readonly ISlowFrameManager slowFrameManager;
        private readonly IViewportTransactor viewportTransactor;
        private readonly IDelayedBatchOperator delayedBatchOperator;
        private readonly IUserSettings userSettings;
        private readonly IProjectAssetAcquisitionManager projectAssetAcquisitionManager;
        private readonly IDataProvider projectDataProvider;
        private readonly ICudaInfo cudaInfo;
        private readonly ICommandLine commandLine;
        private IAnimationCurrents projectCurrents;
        /// <summary>
        /// The project whose PropertyChanged currently has ProjectOnPropertyChanged attached;
        /// HookProject swaps it so at most one project is hooked at a time.
        /// </summary>
        private IProjectDataModel currentProjectDataModel;
        /// <summary>
        /// The model set and scene whose contents the two groups were last built from. Queued edits
        /// are matched against these by reference, so edits for any other container are ignored.
        /// </summary>
        private IModelSetDataModel currentModelSetBuilt;
        private ISceneDataModel currentSceneBuilt;
        /// <summary>
        /// Set at the end of Initialize and cleared in Shutdown; the property handlers and Shutdown
        /// do nothing while it is false.
        /// </summary>
        private bool isInitialized;

        /// <summary>
        /// All node names derive from one name given by the namer: if it returns "scene_3", the
        /// options node is "scene_3_options", the groups are "scene_3_rootgroup",
        /// "scene_3_modelsetgroup" and "scene_3_scenegroup", and the camera is "scene_3_camera".
        /// </summary>
        public RenderViewManager(
            ISceneContents sceneContents,
            IContext viewContext,
            IUniqueNamer uniqueNamer,
            ISlowFrameManager slowFrameManager,
            IViewportTransactor viewportTransactor,
            IDelayedBatchOperator delayedBatchOperator,
            IUserSettings userSettings,
            IDataProvider projectDataProvider,
            IProjectAssetAcquisitionManager projectAssetAcquisitionManager,
            ICudaInfo cudaInfo,
            ICommandLine commandLine)
        {
            this.delayedBatchOperator = delayedBatchOperator;
            this.projectAssetAcquisitionManager = projectAssetAcquisitionManager;
            this.cudaInfo = cudaInfo;
            this.commandLine = commandLine;
            this.projectDataProvider = projectDataProvider;
            this.slowFrameManager = slowFrameManager;
            this.viewportTransactor = viewportTransactor;
            this.viewContext = viewContext;
            _sceneContents = sceneContents;
            this.userSettings = userSettings;
            SceneName = uniqueNamer.MakeUnique("scene");
            OptionsName = SceneName + "_options";
            RootGroupName = SceneName + "_rootgroup";
            ModelSetGroupName = SceneName + "_modelsetgroup";
            SceneGroupName = SceneName + "_scenegroup";
            // These subscriptions are undone in OnTearingDown; HookProject then attaches to
            // whatever project the provider holds now.
            userSettings.PropertyChanged += UserSettingsPropertyChanged;
            projectDataProvider.PropertyChanged += ProjectDataProviderPropertyChanged;
            HookProject();
        }

        private void ProjectDataProviderPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of the whole project object needs rehooking; other provider properties
            // are ignored.
            if (e.PropertyName == "Project")
            {
                HookProject();
            }
        }

        /// <summary>
        /// Compares by reference, so raising "Project" with the same object does nothing. The old
        /// project is detached before the new one is attached, so repeated swaps never leave two
        /// handlers; a null project leaves none attached.
        /// </summary>
        private void HookProject()
        {
            if (currentProjectDataModel == projectDataProvider.Project)
            {
                return;
            }
            if (currentProjectDataModel != null)
            {
                currentProjectDataModel.PropertyChanged -= ProjectOnPropertyChanged;
            }
            currentProjectDataModel = projectDataProvider.Project;
            if (currentProjectDataModel != null)
            {
                currentProjectDataModel.PropertyChanged += ProjectOnPropertyChanged;
            }
        }

        #region Implementation of IBuilderAware
        public void OnBuiltUp(string id)
        {
        }

        /// <summary>
        /// Reverses the constructor's subscriptions; the scene nodes themselves are removed only by
        /// Shutdown.
        /// </summary>
        public void OnTearingDown()
        {
            if (currentProjectDataModel != null)
            {
                currentProjectDataModel.PropertyChanged -= ProjectOnPropertyChanged;
            }
            currentProjectDataModel = null;
            userSettings.PropertyChanged -= UserSettingsPropertyChanged;
            projectDataProvider.PropertyChanged -= ProjectDataProviderPropertyChanged;
        }
        #endregion

        public ICameraMapper ViewportCamera { get; private set; }
        public ICameraMapper CurrentCameraMapper { get { return ViewportCamera; } }
        public IEnvironmentMapper ViewportEnvironment { get; private set; }
        public IEnvironmentMapper CurrentEnvironmentMapper { get { return ViewportEnvironment; } }
        public ICuttingPlanesMapper ViewportCuttingPlanes { get; private set; }
        public string SceneName { get; private set; }
        public string OptionsName { get; private set; }
        public string RootGroupName { get; private set; }
        public string ModelSetGroupName { get; private set; }
        public string SceneGroupName { get; private set; }
        /// <summary>
        /// Reads through ViewportEnvironment, so it is only valid after Initialize has assigned the
        /// mapper.
        /// </summary>
        public string EnvironmentName { get { return ViewportEnvironment.ActiveEnvironmentShader; } }

        /// <summary>
        /// Order matters: options are declared first because the environment and cutting-plane
        /// mappers refer to OptionsName; the camera is mapped before the root group attaches its
        /// instance; both content groups are declared before the root group attaches them by name;
        /// the scene node comes last, referring to the camera, options and root group.
        /// </summary>
        public void Initialize(IAnimationCurrents currents)
        {
            if (Dispatcher != null)
            {
                // A DispatcherObject throws when touched from a thread other than its
                // dispatcher's; the check runs only when a dispatcher is present.
                VerifyAccess();
            }
            projectCurrents = currents;
            projectCurrents.CurrentsChanged += ProjectCurrentsCurrentsChanged;
            // Assets for the project's inventory are acquired before any group that may reference
            // them is declared; the dummy progress state means no progress is reported.
            projectAssetAcquisitionManager.AcquireRelevantAssets(projectDataProvider.Project.Inventory, false, null, new DummyProgressState());
            using (ITransactionApi trans = viewportTransactor.PushTransaction())
            {
                // WriteOptions reads the project flags and user settings once; later changes
                // arrive through the property handlers, which only act after isInitialized is set
                // below.
                WriteOptions(trans);
                ViewportCamera = viewContext.Get<ICameraMapper>();
                ViewportCamera.MapCurrentCamera(SceneName + "_camera", projectCurrents, trans, false);
               ViewportCamera.StartMapping();
                ViewportEnvironment = viewContext.Get<IEnvironmentMapper>();
                // The background is tied to the same camera name that the camera mapper was given.
                ViewportEnvironment.MapCurrentBackground(SceneName + "_camera", OptionsName, projectCurrents, trans);
                ViewportEnvironment.StartMapping();
                ViewportCuttingPlanes = viewContext.Get<ICuttingPlanesMapper>();
                ViewportCuttingPlanes.MapCurrentModelSet(OptionsName, projectCurrents, trans);
                ViewportCuttingPlanes.StartMapping();
                // BuildWorldGroup also drops any queued edits for this container, since the group
                // it returns already holds its full contents.
                Group modelSetGroup = BuildWorldGroup(projectCurrents.CurrentModelSet);
                trans.DeclareGroup(ModelSetGroupName, modelSetGroup);
                Group sceneGroup = BuildWorldGroup(projectCurrents.CurrentScene);
                trans.DeclareGroup(SceneGroupName, sceneGroup);
                // Recorded before subscribing to the scene contents so the container filter in the
                // insert and delete handlers has something to compare against.
                currentModelSetBuilt = projectCurrents.CurrentModelSet;
                currentSceneBuilt = projectCurrents.CurrentScene;
                _sceneContents.ObjectInserted += SceneContentsObjectInserted;
                _sceneContents.ObjectDeleted += SceneContentsObjectDeleted;
                var rootGroup = new Group();
                rootGroup.Attached.Add(ModelSetGroupName);
                rootGroup.Attached.Add(SceneGroupName);
                rootGroup.Attached.Add(ViewportCamera.CameraInstance);
                trans.DeclareGroup(RootGroupName, rootGroup);
                var sceneNode = new Scene
                {
                    CameraInstance = ViewportCamera.CameraInstance,
                    Options = OptionsName,
                    RootGroup = RootGroupName
                };
                trans.DeclareScene(SceneName, sceneNode);
                isInitialized = true;
            }

        }

        /// <summary>
        /// The MentalRay and Iray selections share IraySampleCount, IRT uses IRTSampleCount, and
        /// any other selection yields 0. For example, with IRT selected and IRTSampleCount at 500,
        /// the options get progressive_rendering_max_samples = 500.
        /// </summary>
        public int GetSampleCount()
        {
            switch (userSettings.RendererSelection)
            {
                case RenderingMethodEnum.MentalRay:
                case RenderingMethodEnum.Iray:
                    return userSettings.IraySampleCount;

                case RenderingMethodEnum.IRT:
                    return userSettings.IRTSampleCount;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Each changed container is rebuilt in its own transaction and replaces the whole group
        /// with ModifyGroup. The built reference is updated after the transaction closes; from then
        /// on, edits still queued for the previous container match neither built container and are
        /// skipped by HandleGroupContents.
        /// </summary>
        private void ProjectCurrentsCurrentsChanged(object sender, EventArgs e)
        {
            if (projectCurrents.CurrentModelSet != currentModelSetBuilt)
            {
                using (ITransactionApi trans = viewportTransactor.PushTransaction())
                {
                    Group modelSetGroup = BuildWorldGroup(projectCurrents.CurrentModelSet);
                    trans.ModifyGroup(ModelSetGroupName, modelSetGroup);
                }
                currentModelSetBuilt = projectCurrents.CurrentModelSet;
            }
            if (projectCurrents.CurrentScene != currentSceneBuilt)
            {
                using (ITransactionApi trans = viewportTransactor.PushTransaction())
                {
                    Group sceneGroup = BuildWorldGroup(projectCurrents.CurrentScene);
                    trans.ModifyGroup(SceneGroupName, sceneGroup);
                }
                currentSceneBuilt = projectCurrents.CurrentScene;
            }
        }

        public void Shutdown()
        {
            // Makes repeated calls, or a call before Initialize, a no-op.
            if (!isInitialized)
            {
                return;
            }
            isInitialized = false;
            // Unsubscribing first stops new edits from being queued while the nodes are being
            // destroyed.
            projectCurrents.CurrentsChanged -= ProjectCurrentsCurrentsChanged;
            _sceneContents.ObjectInserted -= SceneContentsObjectInserted;
            _sceneContents.ObjectDeleted -= SceneContentsObjectDeleted;
            using (ITransactionApi trans = viewportTransactor.PushTransaction())
            {
                // Mappers stop listening before they destroy their nodes, in the reverse order of
                // their creation in Initialize.
                ViewportCuttingPlanes.CeaseMapping();
                ViewportCuttingPlanes.Destroy(trans);
                ViewportEnvironment.CeaseMapping();
                ViewportEnvironment.Destroy(trans);
                ViewportCamera.CeaseMapping();
                ViewportCamera.Destroy(trans);
                // The groups are emptied and the scene's root group cleared before any Delete, so
                // each node has no remaining references from the others by the time it is removed.
                var emptyGroup = new Group();
                trans.ModifyGroup(RootGroupName, emptyGroup);
                trans.ModifyGroup(ModelSetGroupName, emptyGroup);
                trans.ModifyGroup(SceneGroupName, emptyGroup);
                var scene = new Scene { RootGroup = null };
                trans.ModifyScene(SceneName, scene);
                trans.Delete(RootGroupName);
                trans.Delete(ModelSetGroupName);
                trans.Delete(SceneGroupName);
                trans.Delete(OptionsName);
                trans.Delete(SceneName);
            }
        }

        private void SceneContentsObjectDeleted(object sender, InstanceListChangedEventArgs e)
        {
            if (Dispatcher != null)
            {
                VerifyAccess();
            }
            // Only deletions from the two built containers matter; anything else has no group in
            // this scene.
            if (e.Container == currentModelSetBuilt || e.Container == currentSceneBuilt)
            {
                // Warns the frame manager before the edit lands, since the group change forces the
                // renderer to rebuild.
                slowFrameManager.NextFrameWillBeParticularlySlow();
                toRemove.Add(new InstanceEntry { Instance = e.Instance, Decal = e.Decal, Container = e.Container });
                // The batch key carries this manager's scene name; the actual group edit happens
                // later in HandleGroupContents, not here.
                delayedBatchOperator.Invoke("Group Management " + SceneName, HandleGroupContents);
            }
        }

        private void SceneContentsObjectInserted(object sender, InstanceListChangedEventArgs e)
        {
            if (Dispatcher != null)
            {
                VerifyAccess();
            }
            if (e.Container == currentModelSetBuilt || e.Container == currentSceneBuilt)
            {
                slowFrameManager.NextFrameWillBeParticularlySlow();
                // Inserts are applied before removals, so a re-insert cancels a removal of the same
                // entry still queued in this batch instead, and the group keeps what it holds.
                if (toRemove.RemoveAll(r => r.Instance == e.Instance && r.Decal == e.Decal && r.Container == e.Container) == 0)
                {
                    toInsert.Add(new InstanceEntry { Instance = e.Instance, Decal = e.Decal, Container = e.Container });
                }
                // Same batch key as the delete handler, so inserts and deletes share one
                // HandleGroupContents pass.
                delayedBatchOperator.Invoke("Group Management " + SceneName, HandleGroupContents);
            }
        }

        /// <summary>
        /// Applies every queued insert, then every queued delete, in one transaction. An entry
        /// whose container is no longer one of the built containers changes nothing. Example: a
        /// delete queued after an insert of the same instance leaves both entries queued, so this
        /// pass inserts it and then deletes it, and it ends up removed.
        /// </summary>
        private void HandleGroupContents()
        {
            using (ITransactionApi trans = viewportTransactor.PushTransaction())
            {
                bool decalsChanged = false;
                foreach (InstanceEntry entry in toInsert)
                {
                    if (entry.Instance != null)
                    {
                        if (entry.Container == currentModelSetBuilt)
                        {
                            trans.GroupInstanceInsert(ModelSetGroupName, entry.Instance);
                        }
                        else if (entry.Container == currentSceneBuilt)
                        {
                            trans.GroupInstanceInsert(SceneGroupName, entry.Instance);
                        }
                    }
                    // Only decals on the model set trigger a rewrite; a decal change on the scene
                    // container is not written here.
                    if (entry.Decal != null && entry.Container == currentModelSetBuilt)
                    {
                        decalsChanged = true;
                    }
                }
                foreach (InstanceEntry entry in toRemove)
                {
                    if (entry.Instance != null)
                    {
                        if (entry.Container == currentModelSetBuilt)
                        {
                            trans.GroupInstanceDelete(ModelSetGroupName, entry.Instance);
                        }
                        else if (entry.Container == currentSceneBuilt)
                        {
                            trans.GroupInstanceDelete(SceneGroupName, entry.Instance);
                        }
                    }
                    if (entry.Decal != null && entry.Container == currentModelSetBuilt)
                    {
                        decalsChanged = true;
                    }
                }
                // Cleared inside the transaction after both loops so no entry is applied twice by
                // a later batch.
                toInsert.Clear();
                toRemove.Clear();
                if (decalsChanged)
                {
                    // The decal attribute is replaced wholesale from the current decal list of the
                    // model set rather than edited entry by entry, so it always matches the scene
                    // contents.
                    var attributes = new AttributeSet();
                    attributes.AssignAttribute("decals", _sceneContents.GetDecalsOf(currentModelSetBuilt).ToArray());
                    trans.ModifyAttributes(ModelSetGroupName, attributes);
                }
            }
        }

        /// <summary>
        /// One queued change; Instance or Decal may be null, and Container is compared by reference
        /// against the built containers.
        /// </summary>
        private class InstanceEntry
        {
            public string Instance;
            public string Decal;
            public IBaseDataModel Container;
        }

        /// <summary>
        /// Builds a full replacement group: every instance of the container, the decal list when
        /// the container has any decals, and a fixed set of visibility, ray, lighting, face and
        /// picking flags all set true.
        /// </summary>
        private Group BuildWorldGroup(IBaseDataModel container)
        {
            var group = new Group();
            group.Attached.AddRange(this._sceneContents.GetInstancesOf(container));
            // The decals attribute is only written when the list is non-empty, so a container
            // without decals carries no decals attribute at all.
            if (this._sceneContents.GetDecalsOf(container).Any())
            {
                group.AssignAttribute("decals", this._sceneContents.GetDecalsOf(container).ToArray());
            }
            // Rebuilding a group reads the full current instance and decal lists, so the inserts or
            // removals queued for this container are already reflected in it. Dropping them keeps a
            // later batch from inserting or deleting the same instances a second time; those of
            // the other group stay queued.
            this.toInsert.RemoveAll(entry => entry.Container == container);
            this.toRemove.RemoveAll(entry => entry.Container == container);
            group.AssignAttribute("visible", true);
            group.AssignAttribute("transparency_cast", true);
            group.AssignAttribute("transparency_recv", true);
            group.AssignAttribute("reflection_cast", true);
            group.AssignAttribute("reflection_recv", true);
            group.AssignAttribute("refraction_cast", true);
            group.AssignAttribute("refraction_recv", true);
            group.AssignAttribute("shadow_cast", true);
            group.AssignAttribute("shadow_recv", true);
            group.AssignAttribute("finalgather", true);
            group.AssignAttribute("finalgather_cast", true);
            group.AssignAttribute("finalgather_recv", true);
            group.AssignAttribute("caustic", true);
            group.AssignAttribute("caustic_cast", true);
            group.AssignAttribute("caustic_recv", true);
            group.AssignAttribute("globillum", true);
            group.AssignAttribute("globillum_cast", true);
            group.AssignAttribute("globillum_recv", true);
            group.AssignAttribute("face_front", true);
            group.AssignAttribute("face_back", true);
            group.AssignAttribute("pickable", true);
            return group;
        }

        /// <summary>
        /// Builds the complete options node declared once in Initialize. Sampling flags come from
        /// the project and sample count, instancing and shadow-terminator mode from user settings;
        /// later edits go through ModifyOption or ModifyOptions instead of redeclaring.
        /// </summary>
        private void WriteOptions(ITransactionApi trans)
        {
            var options = new Options();
            options.AssignAttribute("environment_lighting_blur", false);
            options.AssignAttribute("progressive_samples_per_motion_sample", 2);
            options.AssignAttribute("progressive_rendering_quality_enabled", false);
            options.AssignAttribute("iray_num_background_progression_steps", 0);
            options.AssignAttribute("irt_automatic_sample_count", false);
            
            options.AssignAttribute("filter", 2);
            options.AssignAttribute("radius", 1.5f);
            options.AssignAttribute("progressive_rendering_max_samples", GetSampleCount());
            options.AssignAttribute("iray_caustic_sampler", projectDataProvider.Project.EnableCausticSampling);
            options.AssignAttribute("iray_architectural_sampler", projectDataProvider.Project.EnableArchitecturalSampling);
            options.AssignAttribute("matte_area_lights_visible", true);
            options.AssignAttribute("refract_backplate", projectDataProvider.Project.EnableRefractBackplate);
            options.AssignAttribute("force_builtin_bump_linear_gamma", true);
            // When instancing is disabled the attribute is not written at all, rather than being
            // written with an off value.
            if (userSettings.InstancingEnabled)
            {
                options.AssignAttribute("iray_instancing", "on");
            }
            // The terminator offset is forced on when the setting asks for it and otherwise left
            // to the "user" mode.
            if (userSettings.ShadowTerminatorForceOn)
            {
                options.AssignAttribute("shadow_terminator_offset_mode", "on");
            }
            else
            {
                options.AssignAttribute("shadow_terminator_offset_mode", "user");
            }
            trans.DeclareOptions(OptionsName, options);
        }

        /// <summary>
        /// Sends a one-attribute update in its own transaction, so the other options already
        /// declared keep their values.
        /// </summary>
        private void ModifyOption<T>(string name, T value)
        {
            var update = new Options();
            update.AssignAttribute(name, value);
            using (ITransactionApi trans = viewportTransactor.PushTransaction())
            {
                trans.ModifyOptions(OptionsName, update);
            }
        }

        /// <summary>
        /// Collects several attributes into one update so they reach the renderer together in a
        /// single transaction.
        /// </summary>
        private void ModifyOptions(IEnumerable<KeyValuePair<string, object>> enumerable)
        {
            var update = new Options();
            foreach (var keyValuePair in enumerable)
            {
                update.AssignAttribute(keyValuePair.Key, keyValuePair.Value);
            }
            using (ITransactionApi trans = viewportTransactor.PushTransaction())
            {
                trans.ModifyOptions(OptionsName, update);
            }
        }

        /// <summary>
        /// Reads the new value from the sender rather than from currentProjectDataModel; senders
        /// that are not project data models and unlisted property names are ignored.
        /// </summary>
        private void ProjectOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!isInitialized)
            {
                return;
            }
            IProjectDataModel project = sender as IProjectDataModel;
            if (project != null)
            {
                if (e.PropertyName == "EnableCausticSampling")
                {
                    ModifyOption("iray_caustic_sampler", project.EnableCausticSampling);
                }
                else if (e.PropertyName == "EnableArchitecturalSampling")
                {
                    ModifyOption("iray_architectural_sampler", project.EnableArchitecturalSampling);
                }
                else if (e.PropertyName == "EnableRefractBackplate")
                {
                    ModifyOption("refract_backplate", project.EnableRefractBackplate);
                }
            }
        }

        /// <summary>
        /// Each recognised property maps to one option update; the checks are independent ifs, not
        /// a chain.
        /// </summary>
        private void UserSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)

        {
            if (!isInitialized)
            {
                return;
            }
            if (e.PropertyName == "EnableProgressiveRenderingFiltering")
            {
                ModifyOption("progressive_rendering_filtering", userSettings.EnableProgressiveRenderingFiltering);
            }
            if (e.PropertyName == "ProgressiveRenderingFrames")
            {
                ModifyOption("iray_black_pixel_filtering_max_frame", userSettings.ProgressiveRenderingFrames);
            }
            // Any of the three degrain properties sends both the radius and the blur difference
            // together in one update.
            if (e.PropertyName == "DegrainFilteringMode" ||
                e.PropertyName == "DegrainRadius" ||
                e.PropertyName == "DegrainBlurDifference")
            {
                ModifyOptions(new Dictionary<string, object>
                {
                    {"iray_degrain_filtering_radius", userSettings.DegrainRadius},
                    {"iray_degrain_filtering_blur_difference", userSettings.DegrainBlurDifference}
                });
            }
        }
    }

    /// <summary>
    /// Holds a resolution and a small-mode resolution for binding; each setter raises its change
    /// notification only when the value actually differs.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class ResolutionSettings : BindableObject, IResolutionSettings
    {
        private readonly IUserSettings userSettings;
        private Int2 resolution;
        private int smallModeResolution;

        public ResolutionSettings(IUserSettings userSettings)
        {
            this.userSettings = userSettings;
            // Starts from the stored setting; edits stay local until Save writes them back.
            this.smallModeResolution = userSettings.SmallModeResolution;
        }

        /// <summary>
        /// Not backed by user settings: it starts at the Int2 default and is not persisted by Save.
        /// </summary>
        public Int2 Resolution
        {
            get { return this.resolution; }
            set
            {
                if (this.resolution != value)
                {
                    this.resolution = value;
                    this.RaiseThisPropertyChanged("Resolution");
                }
            }
        }

        public int SmallModeResolution
        {
            get { return this.smallModeResolution; }
            set
            {
                if (this.smallModeResolution != value)
                {
                    this.smallModeResolution = value;
                    this.RaiseThisPropertyChanged("SmallModeResolution");
                }
            }
        }

        /// <summary>
        /// Writes only the small-mode value back to user settings and then asks the settings to
        /// persist themselves.
        /// </summary>
        public void Save()
        {
            this.userSettings.SmallModeResolution = this.smallModeResolution;
            this.userSettings.Save();
        }
       
    }


}
