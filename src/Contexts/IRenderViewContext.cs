/*
 * Declares the members a render-view context exposes: drawing controller, draw-control controller
 * and picker, viewport manager, render targets with a copier factory, viewport transactor, view
 * manager, render driver, resolution settings, snapshot manager and complexity analyzer.
 * Implementation attributes name a concrete class for interface-typed members, and Provides
 * attributes list further interface types for a member; RenderTargets, for instance, is listed
 * against IViewportInformation.
 */
using Daldarix.ObjectPanarchy.Panarchy.Attributes;
using System.Reflection;
using Daldarix.Raytrace.Drawing.Viewer.View;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;

namespace Daldarix.Raytrace.Drawing.Viewer.Contexts
{
    [Obfuscation(Exclude = true)]
    public interface IRenderViewContext
    {
        [Provides(typeof(Daldarix.UDrive.ProjectDrawing.Controls.IProjectViewDrawingControllerSettings))]
        [Provides(typeof(Daldarix.UDrive.Drawing.Interfaces.IDrawController))]
        Drawing.RenderProjectDrawingController RenderDrawingController { get; }

        /// <summary>
        /// DrawControlController is the only member here carrying a Build attribute, with
        /// CreationRules.NewInstance.
        /// </summary>
        [Build(CreationRules.NewInstance)]
        UDrive.Manipulate.Manage.DrawControlController DrawControlController { get; }
        [Implementation(typeof(Daldarix.UDrive.Manipulate.Manage.DrawControlPicker))]
        UDrive.Manipulate.Interfaces.IDrawControlPicker DrawControlPicker { get; }
        [Implementation(typeof(View.RenderViewportManager))]
        IRenderViewportManager RenderViewportManager { get; }
        [Implementation(typeof(View.RenderTargets))]
        [Provides(typeof(Daldarix.Raytrace.RendererApi.Mapper.Interfaces.IViewportInformation))]
        IRenderTargets RenderTargets { get; }
        /// <summary>
        /// The only method in this context; its return type is what RenderTargetTextureAssetUsage
        /// reads its pixel buffer and frame counts from.
        /// </summary>
        [Implementation(typeof(View.CopiedRenderTargetProvider))]
        ICopiedRenderTargetProvider BuildRenderTargetCopier();
        /// <summary>
        /// ViewportTransactor and RenderViewManager are declared by concrete type with no
        /// Implementation attribute, and each is listed against two interfaces.
        /// </summary>
        [Provides(typeof(Daldarix.Raytrace.RendererApi.Mapper.Interfaces.ITransactor))]
        [Provides(typeof(Interfaces.IViewportTransactor))]
        ViewportTransactor ViewportTransactor { get; }
        [Provides(typeof(Daldarix.Raytrace.RendererApi.Mapper.Interfaces.ISceneSetupNamesSource))]
        [Provides(typeof(Interfaces.IRenderViewManager))]
        RenderViewManager RenderViewManager { get; }
        [Implementation(typeof(View.RenderDriver))]
        Common.Interfaces.Raytrace.Drawing.IRenderDriver RenderDriver { get; }
        [Implementation(typeof(View.ResolutionSettings))]
        Interfaces.IResolutionSettings ResolutionSettings { get; }
        [Implementation(typeof(Snapshot.RenderSnapshotManager))]
        Snapshot.IRenderSnapshotManager RenderSnapshotManager { get; }
        [Implementation(typeof(View.ViewComplexityHeuristicAnalyzer))]
        Interfaces.IViewComplexityHeuristicAnalyzer ViewComplexityHeuristicAnalyzer { get; }
    }
}
