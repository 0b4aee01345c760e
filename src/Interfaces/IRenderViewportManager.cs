/*
 * Controls rendering in the viewport: Initialize takes whether to start paused, Pause and Unpause
 * go with the IsPaused flag and its IsPausedChanged event, and InitializeViewportRendering is
 * declared separately from Initialize.
 */
using Daldarix.Common.Base;
using Daldarix.Common.Interfaces.UDrive.Presentation.Rendering;
using System;
using System.Reflection;

using Daldarix.Common.Drawing;
using Daldarix.Common.Graphics.Direct3DWrapper;
using Daldarix.Common.Interfaces.Base;
using Daldarix.Common.Interfaces.Progress;
using Daldarix.Common.Interfaces.UDrive;
using Daldarix.ObjectPanarchy.Panarchy.Attributes;
using Daldarix.Raytrace.Drawing.Viewer.Drawing;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Daldarix.Raytrace.RendererApi.Mapper.Nodes;
using Daldarix.UDrive.Drawing.Interfaces;
using Daldarix.UDrive.Drawing.WPF;
using Daldarix.UDrive.Manipulate.Manage;
using Daldarix.UDrive.Manipulate.StraightLineDragging;
using SlimDX;
using SlimDX.Direct3D11;

namespace Daldarix.Raytrace.Drawing.Viewer.Interfaces
{
    [Obfuscation(Exclude = true)]
    public interface IRenderViewportManager
    {
        void Initialize(bool startPaused);
        /// <summary>
        /// When callers omit the argument, true applies; C# takes the default from the type the
        /// call is made through, so calls via this interface use true whatever an implementation
        /// declares.
        /// </summary>
        void Shutdown(bool clearAnimationCurrents = true);

        bool IsPaused { get; }
        void Pause();
        void Unpause();

        void InitializeViewportRendering();
        event EventHandler IsPausedChanged;
    }
}
