/*
 * Declares the render view's scene setup: Initialize takes the animation currents, and the manager
 * exposes environment and root group names, a sample count, and camera and environment mappers for
 * the viewport. It also serves as an ISceneSetupNamesSource.
 */
using Daldarix.Common.DataModel.Currents;
using System.Reflection;

using Daldarix.Raytrace.Drawing.Viewer.Contexts;
using Daldarix.Common.Interfaces.Offline;
using Daldarix.Common.Interfaces.UDrive.Presentation.Rendering;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Daldarix.ObjectPanarchy.Panarchy.Attributes;
using Daldarix.Raytrace.Drawing.Viewer.View;

namespace Daldarix.Raytrace.Drawing.Viewer.Interfaces
{
    [Obfuscation(Exclude = true)]
    public interface IRenderViewManager : ISceneSetupNamesSource
    {
        void Initialize(IAnimationCurrents projectCurrents);
        void Shutdown();

        string EnvironmentName { get; }
        string RootGroupName { get; }

        int GetSampleCount();

        ICameraMapper ViewportCamera { get; }
        IEnvironmentMapper ViewportEnvironment  { get; }
    }
}
