/*
 * Lets a host run an offline output render: Initialize and Shutdown bracket its life, Pause and
 * Unpause control it, the getters report progress, and events announce pause changes, each
 * rendered frame and the finished image.
 */
using Daldarix.Common.Base.Renderer;
using System;
using System.Reflection;

namespace Daldarix.Raytrace.Drawing.Viewer.Interfaces
{
    /// <summary>
    /// What a host drives an offline output render with.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public interface IOutputRenderDriver
    {
        event EventHandler IsPausedChanged;
        event EventHandler<FrameReadyEventArgs> FrameRendered;
        event EventHandler ImageComplete;

        void Initialize();
        void Shutdown();
        void Pause();
        void Unpause();
        bool IsPaused { get; }
        void UpdateIrayErrorThreshhold();
        int GetRenderedFrameCount();
        double EstimateCompletionPercentage();
        TimeSpan GetElapsedRenderingTime();
    }
}
