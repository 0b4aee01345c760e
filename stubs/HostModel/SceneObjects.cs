// Stand-in for the host scene objects of the data model: cameras, lights, materials, textures, decals, backgrounds, plates, video textures and cut planes.
using System;
using System.Collections.Generic;
using Daldarix.Common.Asset.Asset;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Interfaces.Draw;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Project.Nodes;

namespace Daldarix.Common.DataModel.DataModels
{
    // Euler angles in radians, applied as Matrix34.Compose does.
    public struct CameraOrientation
    {
        public Float3 Rotation;

        public CameraOrientation(Float3 rotation)
        {
            Rotation = rotation;
        }

        public Matrix34 ToMatrix34(Float3 translation)
        {
            return Matrix34.Compose(translation, new Float3(1f, 1f, 1f), Rotation);
        }
    }

    public interface ICameraDataModel : IBaseDataModel
    {
        CameraTypes CameraType { get; }
        CameraStereoTypes StereoMode { get; }
        // Camera to world; the camera looks down its -c axis.
        Matrix34 CameraMatrix { get; }
        // Radians.
        float VerticalFieldOfView { get; }
        Float2 AspectRatio { get; }
        bool PreviewProjectedImage { get; }
        CameraOrientation SphericalCameraOrientation { get; }
        bool ToonEnabled { get; }
        RenderLayers ToonBaseCanvas { get; }
        Color4 ToonEdgeColor { get; }
        float ToonDetailLevel { get; }
    }

    public class CameraDataModel : BaseDataModel, ICameraDataModel
    {
        private CameraTypes cameraType;
        private CameraStereoTypes stereoMode;
        private Matrix34 cameraMatrix = Matrix34.Identity;
        private float verticalFieldOfView = (float)(Math.PI / 4);
        private Float2 aspectRatio = new Float2(16f, 9f);
        private bool previewProjectedImage;
        private CameraOrientation sphericalCameraOrientation;
        private bool toonEnabled;
        private RenderLayers toonBaseCanvas;
        private Color4 toonEdgeColor = Color4.Black;
        private float toonDetailLevel = 1f;

        public CameraTypes CameraType { get { return cameraType; } set { Set(ref cameraType, value); } }
        public CameraStereoTypes StereoMode { get { return stereoMode; } set { Set(ref stereoMode, value); } }
        public Matrix34 CameraMatrix { get { return cameraMatrix; } set { Set(ref cameraMatrix, value); } }
        public float VerticalFieldOfView { get { return verticalFieldOfView; } set { Set(ref verticalFieldOfView, value); } }
        public Float2 AspectRatio { get { return aspectRatio; } set { Set(ref aspectRatio, value); } }
        public bool PreviewProjectedImage { get { return previewProjectedImage; } set { Set(ref previewProjectedImage, value); } }
        public CameraOrientation SphericalCameraOrientation { get { return sphericalCameraOrientation; } set { Set(ref sphericalCameraOrientation, value); } }
        public bool ToonEnabled { get { return toonEnabled; } set { Set(ref toonEnabled, value); } }
        public RenderLayers ToonBaseCanvas { get { return toonBaseCanvas; } set { Set(ref toonBaseCanvas, value); } }
        public Color4 ToonEdgeColor { get { return toonEdgeColor; } set { Set(ref toonEdgeColor, value); } }
        public float ToonDetailLevel { get { return toonDetailLevel; } set { Set(ref toonDetailLevel, value); } }
    }

    public enum LightTypes
    {
        Point,
        Spot,
        Directional,
        Area,
        IES
    }

    public interface ILightDataModel : IBaseDataModel
    {
        // The light's asset, e.g. its IES profile.
        IAssetHandle AssetHandle { get; }
        Color3F GetOverallLightIntensity();
    }

    public class LightDataModel : BaseDataModel, ILightDataModel
    {
        private LightTypes lightType;
        private IAssetHandle assetHandle;
        private Color3F color = new Color3F(1f, 1f, 1f);
        private float intensity = 1f;

        public LightTypes LightType { get { return lightType; } set { Set(ref lightType, value); } }
        public IAssetHandle AssetHandle { get { return assetHandle; } set { Set(ref assetHandle, value); } }
        public Color3F Color { get { return color; } set { Set(ref color, value); } }
        public float Intensity { get { return intensity; } set { Set(ref intensity, value); } }

        // The colour scaled by the intensity.
        public Color3F GetOverallLightIntensity()
        {
            return color * intensity;
        }
    }

    public interface IInventoryTextureDataModel : IBaseDataModel
    {
        IAssetHandle AssetHandle { get; }
        TextureOperations TextureOperations { get; }
        TextureSettings TextureSettings { get; }
        bool Active { get; }
        bool BumpMapTexture { get; }
    }

    public class InventoryTextureDataModel : BaseDataModel, IInventoryTextureDataModel
    {
        private IAssetHandle assetHandle;
        private bool active = true;
        private bool bumpMapTexture;

        public IAssetHandle AssetHandle { get { return assetHandle; } set { Set(ref assetHandle, value); } }
        public TextureOperations TextureOperations { get; set; } = new TextureOperations();
        public TextureSettings TextureSettings { get; set; } = new TextureSettings();
        public bool Active { get { return active; } set { Set(ref active, value); } }
        public bool BumpMapTexture { get { return bumpMapTexture; } set { Set(ref bumpMapTexture, value); } }
    }

    // Material holds the engine material object (e.g. a GlassMaterial); the maps are optional textures.
    public interface IInventoryMaterialDataModel : IBaseDataModel
    {
        object Material { get; }
        IInventoryTextureDataModel DiffuseMap { get; }
        IInventoryTextureDataModel SpecularMap { get; }
        IInventoryTextureDataModel TransparencyMap { get; }
        IInventoryTextureDataModel AnisotropicMap { get; }
        IInventoryTextureDataModel BumpMap { get; }
        bool BumpAsDisplacement { get; }
    }

    public class InventoryMaterialDataModel : BaseDataModel, IInventoryMaterialDataModel
    {
        private object material;
        private IInventoryTextureDataModel diffuseMap;
        private IInventoryTextureDataModel specularMap;
        private IInventoryTextureDataModel transparencyMap;
        private IInventoryTextureDataModel anisotropicMap;
        private IInventoryTextureDataModel bumpMap;
        private bool bumpAsDisplacement;

        public object Material { get { return material; } set { Set(ref material, value); } }
        public IInventoryTextureDataModel DiffuseMap { get { return diffuseMap; } set { Set(ref diffuseMap, value); } }
        public IInventoryTextureDataModel SpecularMap { get { return specularMap; } set { Set(ref specularMap, value); } }
        public IInventoryTextureDataModel TransparencyMap { get { return transparencyMap; } set { Set(ref transparencyMap, value); } }
        public IInventoryTextureDataModel AnisotropicMap { get { return anisotropicMap; } set { Set(ref anisotropicMap, value); } }
        public IInventoryTextureDataModel BumpMap { get { return bumpMap; } set { Set(ref bumpMap, value); } }
        public bool BumpAsDisplacement { get { return bumpAsDisplacement; } set { Set(ref bumpAsDisplacement, value); } }

        // The textures distilled from the material.
        public IList<IInventoryTextureDataModel> DistTextures { get; } = new List<IInventoryTextureDataModel>();
    }

    public interface IDecalDataModel : IBaseDataModel
    {
        IInventoryMaterialDataModel Material { get; }
        IInventoryTextureDataModel Texture { get; }
    }

    public class DecalDataModel : BaseDataModel, IDecalDataModel
    {
        private IInventoryMaterialDataModel material;
        private IInventoryTextureDataModel texture;

        public IInventoryMaterialDataModel Material { get { return material; } set { Set(ref material, value); } }
        public IInventoryTextureDataModel Texture { get { return texture; } set { Set(ref texture, value); } }
    }

    public interface ICutPlaneDataModel : IBaseDataModel
    {
    }

    public class CutPlaneDataModel : BaseDataModel, ICutPlaneDataModel
    {
    }

    public interface IBackgroundDataModel : IBaseDataModel
    {
        IInventoryTextureDataModel Texture { get; }
        System.Drawing.Color BackgroundColor { get; }
    }

    public class BackgroundDataModel : BaseDataModel, IBackgroundDataModel
    {
        private IInventoryTextureDataModel texture;
        private System.Drawing.Color backgroundColor = System.Drawing.Color.Black;

        public IInventoryTextureDataModel Texture { get { return texture; } set { Set(ref texture, value); } }
        public System.Drawing.Color BackgroundColor { get { return backgroundColor; } set { Set(ref backgroundColor, value); } }
    }

    public interface IBackgroundPlateDataModel : IBaseDataModel
    {
        IInventoryTextureDataModel Texture { get; }
    }

    public class BackgroundPlateDataModel : BaseDataModel, IBackgroundPlateDataModel
    {
        private IInventoryTextureDataModel texture;

        public IInventoryTextureDataModel Texture { get { return texture; } set { Set(ref texture, value); } }
    }

    public interface IForegroundPlateDataModel : IBaseDataModel
    {
        IInventoryTextureDataModel Texture { get; }
    }

    public class ForegroundPlateDataModel : BaseDataModel, IForegroundPlateDataModel
    {
        private IInventoryTextureDataModel texture;

        public IInventoryTextureDataModel Texture { get { return texture; } set { Set(ref texture, value); } }
    }

    // A video used as a texture; FramesTextureInfoDictionary holds one texture node per decoded frame slot.
    public interface IVideoTextureDataModel : IBaseDataModel
    {
        int Width { get; }
        int Height { get; }
        double Duration { get; }
        string VideoLocation { get; }
        bool IsImageSequence { get; }
        List<InventoryTextureNode> FramesTextureInfoDictionary { get; }
    }

    public class VideoTextureDataModel : BaseDataModel, IVideoTextureDataModel
    {
        private int width;
        private int height;
        private double duration;
        private string videoLocation;
        private bool isImageSequence;

        public int Width { get { return width; } set { Set(ref width, value); } }
        public int Height { get { return height; } set { Set(ref height, value); } }
        public double Duration { get { return duration; } set { Set(ref duration, value); } }
        public string VideoLocation { get { return videoLocation; } set { Set(ref videoLocation, value); } }
        public bool IsImageSequence { get { return isImageSequence; } set { Set(ref isImageSequence, value); } }
        public List<InventoryTextureNode> FramesTextureInfoDictionary { get; } = new List<InventoryTextureNode>();
    }
}
