/*
 * Read-only view of output refinement settings: a RefineUntils criterion plus a time span, a
 * quality constraint and a frame count.
 */
using Daldarix.Common.Interfaces.Offline;
using System;
using System.Reflection;

namespace Daldarix.Raytrace.Drawing.Viewer.Interfaces
{
    [Obfuscation(Exclude = true)]
    public interface IOutputSettings
    {
        RefineUntils RefineUntil { get; }
        TimeSpan TimeSpan { get; }
        double QualityConstraint { get; }
        int FrameCount { get; }
    }
}
