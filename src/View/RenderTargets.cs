/*
 * Owns the viewer's main render target and the per-canvas, per-layer texture usages read from its
 * copy, and keeps them in step with resolution, stereo, toon and descaling settings.
 * InitializeTargets must run first. It creates the target, fetches the copy provider from the
 * context, applies camera and settings state, and raises size notices. Shutdown disposes the
 * target, the copy and the texture usages. Resolution changes arrive through a handler on the
 * settings, which resizes the target only when needed. The target and the copy also serve as lock
 * objects, so setup and resizing don't overlap disposal.
 */
namespace Daldarix.Raytrace.Drawing.Viewer.View {
    using System;
    using System.ComponentModel;
    using System.Reflection;
    using Daldarix.Common.Base.General;
    using Daldarix.Common.Base.Types;
    using Daldarix.Common.DataModel;
    using Daldarix.Common.DataModel.Currents;
    using Daldarix.Common.Interfaces.Raytrace;
    using Daldarix.Raytrace.Drawing.Viewer.Drawing;
    using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
    using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
    using System.Collections.Generic;
    using Daldarix.ObjectPanarchy.Panarchy;

    [Obfuscation(Exclude = true)]
    public class RenderTargets : IRenderTargets, IViewportInformation, INotifyPropertyChanged {
        private readonly IAnimationCurrents animationCurrents;

        private readonly IRendererApiManager _rendererApiManager;
        private readonly IContext context;
        private readonly IResolutionSettings resolutionSettings;

        /// <summary>
        /// The outer list is indexed by canvas and the inner list by layer; GetTextureAsset fills
        /// it lazily and Shutdown empties it.
        /// </summary>
        private List<List<RenderTargetTextureAssetUsage>> TargetTextures { get; }
        public event PropertyChangedEventHandler PropertyChanged;

        public RenderTargets(IContext context, IResolutionSettings resolutionSettings, IAnimationCurrents animationCurrents, IRendererApiManager rendererApiManager)
        {
            this.context = context;
            this.resolutionSettings = resolutionSettings;
            this.animationCurrents = animationCurrents;
            this._rendererApiManager = rendererApiManager;
            this.TargetTextures = new List<List<RenderTargetTextureAssetUsage>>();
            // The handler is attached here and again in InitializeTargets, which removes it first,
            // so only one attachment stays in place.
            resolutionSettings.PropertyChanged += this.ResolutionSettingsPropertyChanged;            
        }

        private void ResolutionSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other setting changes are ignored. If the target already has the computed size (e.g.
            // 1920x540 under FourX4 for a 1920x1080 resolution), nothing is resized or announced.
            // With no target, UpdateSizes still runs and raises its notices.
            if (e.PropertyName == nameof(resolutionSettings.Resolution)) {
                var size = this.GetNormalModeSize();
                if (this.NormalModeTarget != null && this.NormalModeTarget.Width == size.X &&
                    this.NormalModeTarget.Height == size.Y) {
                    return;
                }
                this.UpdateSizes();
            }
        }

        public bool IsInitialized { get; private set; }

        public void InitializeTargets()
        {
            var rendererApi = _rendererApiManager.RendererApi;
            // Shutdown detaches the resolution handler, so a new session attaches it again, once.
            resolutionSettings.PropertyChanged -= this.ResolutionSettingsPropertyChanged;
            resolutionSettings.PropertyChanged += this.ResolutionSettingsPropertyChanged;
            // The target must exist before the Update calls below, because each of them does
            // nothing when the target is null.
            this.NormalModeTarget = rendererApi.CreateRenderTarget(RenderTargetOptions.Default, null);
            this.NormalModeCopy = context.Get<ICopiedRenderTargetProvider>();
            this.UpdateStereo();
            this.UpdateSizes();
            this.UpdateDescaling();
            this.UpdateToon();
            this.PropertyChanged.RaisePropertyChanged(this, nameof(this.CurrentSize));
        }

        public void Shutdown()
        {
            resolutionSettings.PropertyChanged -= this.ResolutionSettingsPropertyChanged;
            if (this.NormalModeTarget != null)
            {
                // Locking the target waits for any resize or setting update that holds it, so the
                // target is not disposed midway.
                lock (this.NormalModeTarget)
                {
                    this.NormalModeTarget.Dispose();
                    this.NormalModeTarget = null;
                }
            }
            foreach (var textureAssetList in this.TargetTextures)
            {
                foreach (var textureAsset in textureAssetList) {
                    textureAsset.Dispose();
                }
            }
            // Each usage keeps the copy provider it was built with, so clearing the cache makes
            // GetTextureAsset rebuild them against the next session's provider.
            this.TargetTextures.Clear();
            if (this.NormalModeCopy != null) {
                lock (this.NormalModeCopy) {
                    this.NormalModeCopy.Shutdown();
                    this.NormalModeCopy = null;
                }
            }
        }

        /// <summary>
        /// This reads the target without a null check, so this property, ActiveCanvasIndex and
        /// LayerCount need InitializeTargets to have run and Shutdown not to have run since.
        /// </summary>
        public int CanvasCount => this.NormalModeTarget.CanvasCount;

        public int ActiveCanvasIndex => this.NormalModeTarget.ActiveCanvasIndex;

        public int LayerCount(int canvasIndex)
        {
            return this.NormalModeTarget.GetLayerCount(canvasIndex);
        }

        /// <summary>
        /// Returns null for out-of-range indices. Otherwise it first matches the cache to the
        /// target's current counts. With 3 canvases and a cache of 1, two empty lists are added,
        /// and missing layers get new usages whose layer index is their position. Extra canvases
        /// are disposed from the end, but extra layers only for the requested canvas; other
        /// canvases' layer lists are corrected only when they are requested.
        /// </summary>
        public RenderTargetTextureAssetUsage GetTextureAsset(int canvasIndex, int layerIndex)
        {
            if (canvasIndex < 0 || canvasIndex >= CanvasCount) {
                return null;
            }

            var layerCount = this.LayerCount(canvasIndex);
            if (layerIndex < 0 || layerIndex >= layerCount) {
                return null;
            }

            while (TargetTextures.Count < this.CanvasCount) {
                TargetTextures.Add(new List<RenderTargetTextureAssetUsage>());
            }

            while (TargetTextures[canvasIndex].Count < layerCount) {
                TargetTextures[canvasIndex].Add(new RenderTargetTextureAssetUsage(NormalModeCopy, canvasIndex, TargetTextures[canvasIndex].Count));
            }

            // This runs after the growth step, and canvasIndex is below CanvasCount, so the
            // requested list is never removed.
            while (TargetTextures.Count > CanvasCount) {
                foreach (var textureAsset in TargetTextures[TargetTextures.Count - 1]) {
                    textureAsset.Dispose();
                }
                TargetTextures.RemoveAt(TargetTextures.Count - 1);
            }

            while (TargetTextures[canvasIndex].Count > layerCount) {
                TargetTextures[canvasIndex][TargetTextures[canvasIndex].Count - 1].Dispose();
                TargetTextures[canvasIndex].RemoveAt(TargetTextures[canvasIndex].Count - 1);
            }

            // Called on every fetch, not only when the usage is created.
            TargetTextures[canvasIndex][layerIndex].SetTargetFrameCount();
            return TargetTextures[canvasIndex][layerIndex];
        }

        public IRenderTarget NormalModeTarget { get; set; }

        public ICopiedRenderTargetProvider NormalModeCopy { get; set; }

        /// <summary>
        /// In FourX4 stereo the height is halved with integer division, so 1920x1081 gives
        /// 1920x540. With no current camera the full resolution is used.
        /// </summary>
        private Int2 GetNormalModeSize()
        {
            var result = new Int2(this.resolutionSettings.Resolution.X, this.resolutionSettings.Resolution.Y);
            if (this.animationCurrents.CurrentCamera != null &&
                this.animationCurrents.CurrentCamera.StereoMode == CameraStereoTypes.FourX4) {
                result.Y /= 2;
            }
            return result;
        }

        private void UpdateStereo()
        {
            if (this.animationCurrents.CurrentCamera == null ||
                this.NormalModeTarget == null) {
                return;
            }

            lock (NormalModeTarget) {
                // Any stereo mode other than None marks the target as stereo; only FourX4 also
                // halves the height in GetNormalModeSize.
                this.NormalModeTarget.Stereo = this.animationCurrents.CurrentCamera.StereoMode != CameraStereoTypes.None;
            }
        }

        private void UpdateSizes()
        {
            // The target is read once for the lock: Shutdown may dispose and null it meanwhile,
            // and then nothing is resized.
            var target = this.NormalModeTarget;
            if (target != null) {
                lock (target) {
                    var normalModeSize = this.GetNormalModeSize();
                    this.NormalModeTarget?.SetSize(normalModeSize.X, normalModeSize.Y);
                }
            }
            // Set even when there was no target to resize.
            this.IsInitialized = true;
            this.PropertyChanged.RaisePropertyChanged(this, nameof(this.CurrentSize));
            this.PropertyChanged.RaisePropertyChanged(this, nameof(this.CurrentPixelDimensions));
        }

        private void UpdateDescaling()
        {
            // With no target, the divisor stays stored and is applied by the next
            // InitializeTargets.
            if (this.NormalModeTarget != null) {
                lock (this.NormalModeTarget) {
                    this.NormalModeTarget.Descaling = this._descalingDivisor;
                }
            }
            this.PropertyChanged.RaisePropertyChanged(this, nameof(this.CurrentPixelDimensions));
        }

        private int _descalingDivisor = 1;
        public int Descaling {
            get { return this._descalingDivisor; }
            set {
                // Values below 1, such as 0 or -3, become 1. An unchanged value pushes nothing and
                // raises no notice.
                if (value < 1) { value = 1; }
                if (this._descalingDivisor != value) {
                    this._descalingDivisor = value;
                    this.UpdateDescaling();
                }
            }
        }

        private void UpdateToon()
        {
            // Toon settings are copied from the camera only during InitializeTargets; later camera
            // changes are not picked up here.
            if (this.animationCurrents.CurrentCamera == null ||
                this.NormalModeTarget == null) {
                return;
            }

            lock (NormalModeTarget) {
                this.NormalModeTarget.ToonEnabled = this.animationCurrents.CurrentCamera.ToonEnabled;
                this.NormalModeTarget.ToonBaseCanvas = this.animationCurrents.CurrentCamera.ToonBaseCanvas;
                this.NormalModeTarget.ToonEdgeColor = this.animationCurrents.CurrentCamera.ToonEdgeColor;
                this.NormalModeTarget.ToonDetailLevel = this.animationCurrents.CurrentCamera.ToonDetailLevel;
            }
        }

        public Int2 CurrentSize
        {
            get
            {
                return this.GetNormalModeSize();
            }
        }

        public Int2 CurrentPixelDimensions
        {
            get
            {
                // Returns a zero size before initialization or after Shutdown; otherwise the
                // target supplies the descaled size.
                if (this.NormalModeTarget == null) {
                    return new Int2(0, 0);
                }
                return new Int2(this.NormalModeTarget.DescaledWidth, this.NormalModeTarget.DescaledHeight);
            }
        }

        private Int2 tileBoundMin = new Int2(0, 0);

        public Int2 TileBoundMin {
            get { return this.tileBoundMin; }
            set {
                this.tileBoundMin = value;
                this.PropertyChanged.RaiseThisPropertyChanged(this);
            }
        }

        /// <summary>
        /// By default the bounds span 0,0 to int.MaxValue in both axes until new bounds are set.
        /// </summary>
        private Int2 tileBoundMax = new Int2(int.MaxValue, int.MaxValue);

        public Int2 TileBoundMax {
            get { return this.tileBoundMax; }
            set {
                this.tileBoundMax = value;
                this.PropertyChanged.RaiseThisPropertyChanged(this);
            }
        }

        public void SetTileBounds(Int2 min, Int2 max)
        {
            // Both fields are written before either notice fires, so a listener to either name
            // sees the new pair and never a half-updated one.
            this.tileBoundMin = min;
            this.tileBoundMax = max;
            this.PropertyChanged.RaisePropertyChanged(this, nameof(this.TileBoundMax));
            this.PropertyChanged.RaisePropertyChanged(this, nameof(this.TileBoundMin));
        }

        public void SetCameraAspectRatio(Float2 aspectRatio)
        {
        }
    }
}
