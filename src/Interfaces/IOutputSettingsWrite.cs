/*
 * Redeclares the four IOutputSettings properties with new to add setters, so holders of this
 * interface can change the refinement criterion, time span, quality constraint and frame count.
 */
using Daldarix.Common.Interfaces.Offline;
using System;
using System.Reflection;

namespace Daldarix.Raytrace.Drawing.Viewer.Interfaces
{
    [Obfuscation(Exclude = true)]
    public interface IOutputSettingsWrite : IOutputSettings
    {
        new RefineUntils RefineUntil { get; set; }
        new TimeSpan TimeSpan { get; set; }
        new double QualityConstraint { get; set; }
        new int FrameCount { get; set; }
    }
}
