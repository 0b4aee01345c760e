// Stand-in for the raster drawing engine's passes: drawing target, draw list of drawables, draw state, frame and device adapter contexts, toolkit.
using System;
using System.Collections.Generic;
using Daldarix.Common.Asset.Direct3DWrapper;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Graphics.Direct3DWrapper;
using Daldarix.Common.Graphics.Geometry;
using Daldarix.Common.Graphics.Material;

namespace Daldarix.UDrive.Drawing.Low
{
    public enum Blend
    {
        Zero,
        One,
        SourceAlpha,
        InverseSourceAlpha,
        BlendFactor,
        InverseBlendFactor
    }

    public enum BlendOperation
    {
        Add,
        Subtract,
        Minimum,
        Maximum
    }

    public enum PickTarget
    {
        None,
        Model,
        ModelMaterial,
        ModelPartShaded,
        ModelPartSlim
    }

    public class DrawState
    {
        public DrawState()
        {
            BlendOperation = BlendOperation.Add;
            SourceBlend = Blend.One;
            DestinationBlend = Blend.Zero;
            AlphaBlendOperation = BlendOperation.Add;
            AlphaSourceBlend = Blend.One;
            AlphaDestinationBlend = Blend.Zero;
        }

        public BlendOperation BlendOperation { get; set; }

        public Blend SourceBlend { get; set; }

        public Blend DestinationBlend { get; set; }

        public BlendOperation AlphaBlendOperation { get; set; }

        public Blend AlphaSourceBlend { get; set; }

        public Blend AlphaDestinationBlend { get; set; }

        public float BlendFactor { get; set; }

        public PickTarget PickTarget { get; set; }

        public Color4 ObjectSelectionColor { get; set; }

        public DrawState Copy()
        {
            return (DrawState)MemberwiseClone();
        }
    }
}

namespace Daldarix.UDrive.Drawing.Pass
{
    using Daldarix.UDrive.Drawing.Context;
    using Daldarix.UDrive.Drawing.Interfaces;
    using Daldarix.UDrive.Drawing.Low;

    public enum DrawableSubListCategories
    {
        Scene,
        Background,
        Model,
        Light,
        Camera,
        Decal,
        CutPlane,
        DropTarget,
        AnimationPath,
        PhysicsPath,
        RenderDisplay,
        FullscreenNoise
    }

    public class TextureUsageSet
    {
        public ITextureUsage DiffuseSurfaceMap { get; set; }
    }

    public class Drawable
    {
        public BaseMaterial Material { get; set; }

        public IMeshWrapper Mesh { get; set; }

        public Matrix34 Transform { get; set; }

        public TextureSet MaterialTextures { get; set; }

        public TextureUsageSet Textures { get; set; }

        public bool CastsShadows { get; set; }

        public Guid ObjectGuid { get; set; }

        public Guid ParentGuid { get; set; }

        public DrawState State { get; set; }

        public DrawableSubListCategories Category { get; set; }
    }

    public class DrawList
    {
        private readonly List<Drawable> drawables = new List<Drawable>();

        public IList<Drawable> Drawables
        {
            get { return drawables.AsReadOnly(); }
        }

        public void AddDrawable(BaseMaterial material, IMeshWrapper mesh, Matrix34 transform, TextureSet materialTextures,
            TextureUsageSet textures, bool castsShadows, Guid objectGuid, Guid parentGuid, DrawState state,
            DrawableSubListCategories category)
        {
            drawables.Add(new Drawable
            {
                Material = material,
                Mesh = mesh,
                Transform = transform,
                MaterialTextures = materialTextures,
                Textures = textures,
                CastsShadows = castsShadows,
                ObjectGuid = objectGuid,
                ParentGuid = parentGuid,
                State = state,
                Category = category
            });
        }
    }

    public class DrawingTarget
    {
        public DrawingTarget(Int2 viewportSize)
        {
            ViewportSize = viewportSize;
        }

        public Color4 ClearColor { get; set; }

        public bool EnableClearColor { get; set; }

        public bool EnableClearDepth { get; set; }

        public Int2 ViewportSize { get; set; }
    }

    public class DrawingPass : IDrawingPass
    {
        public DrawingPass(FrameContext frameContext, Int2 viewportSize)
        {
            FrameContext = frameContext;
            DrawingTarget = new DrawingTarget(viewportSize);
            DrawList = new DrawList();
            DrawingState = new DrawState();
        }

        public DrawingTarget DrawingTarget { get; private set; }

        public DrawList DrawList { get; private set; }

        public DrawState DrawingState { get; private set; }

        public FrameContext FrameContext { get; private set; }
    }

    public class PostProcessingPassGenerator
    {
    }

    public class PostProcessingData
    {
    }
}

namespace Daldarix.UDrive.Drawing.Context
{
    using Daldarix.UDrive.Drawing.Base;
    using Daldarix.UDrive.Drawing.Interfaces;
    using Daldarix.UDrive.Drawing.Pass;

    public class FrameContext
    {
        public FrameContext(IDeviceAdapterContext deviceAdapterContext)
        {
            DeviceAdapterContext = deviceAdapterContext;
        }

        public IDeviceAdapterContext DeviceAdapterContext { get; private set; }
    }

    public class DeviceAdapterContext : IDeviceAdapterContext
    {
        public DeviceAdapterContext(Daldarix.Common.Interfaces.Framework.IDeviceContext deviceContext)
        {
            DeviceContext = deviceContext;
            ToolKit = new ToolKit();
            PostProcessingPassGenerator = new PostProcessingPassGenerator();
            TextureAssetStorage = new TextureAssetStorage();
        }

        public Daldarix.Common.Interfaces.Framework.IDeviceContext DeviceContext { get; private set; }

        public IToolKit ToolKit { get; private set; }

        public PostProcessingPassGenerator PostProcessingPassGenerator { get; private set; }

        public TextureAssetStorage TextureAssetStorage { get; private set; }
    }
}

namespace Daldarix.UDrive.Drawing.Base
{
    using Daldarix.UDrive.Drawing.Interfaces;

    // Screen quad covering clip space [-1, 1] x [-1, 1] at z = 0, and a plain white material.
    public class ToolKit : IToolKit
    {
        public ToolKit()
        {
            var quad = new Mesh();
            quad.Vertices.Add(new Float3(-1f, -1f, 0f));
            quad.Vertices.Add(new Float3(1f, -1f, 0f));
            quad.Vertices.Add(new Float3(1f, 1f, 0f));
            quad.Vertices.Add(new Float3(-1f, 1f, 0f));
            var uvs = new TextureCoordinateSet();
            uvs.Tex2.Add(new Float2(0f, 1f));
            uvs.Tex2.Add(new Float2(1f, 1f));
            uvs.Tex2.Add(new Float2(1f, 0f));
            uvs.Tex2.Add(new Float2(0f, 0f));
            quad.TextureCoordinates.Add(uvs);
            for (int i = 0; i < 4; ++i)
            {
                quad.Normals.Add(Float3.ZAxis);
            }
            quad.Faces.Add(new Face(0, 1, 2));
            quad.Faces.Add(new Face(0, 2, 3));
            ScreenQuad = new MeshWrapper(quad);
            WhiteMaterial = new UserMaterial();
        }

        public MeshWrapper ScreenQuad { get; private set; }

        public UserMaterial WhiteMaterial { get; private set; }
    }
}
