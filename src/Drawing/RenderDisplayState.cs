/*
 * Enumerates three render display states, Rastering, Blending and Rendering, which take the
 * underlying values 0, 1 and 2 in declared order since none is assigned explicitly.
 */
using Daldarix.Common.DataModel.Collections;
using Daldarix.Common.DataModel.Currents;
using Daldarix.Common.DataModel.DataTypes;
using Daldarix.Common.DataModel.Interfaces;
using Daldarix.Common.Drawing;
using Daldarix.Common.Interfaces.Base;
using Daldarix.Common.Interfaces.Draw;
using Daldarix.Common.Interfaces.Progress;
using Daldarix.UDrive.Drawing.Interfaces;
using System.Reflection;

namespace Daldarix.Raytrace.Drawing.Viewer.Drawing
{
    [Obfuscation(Exclude = true)]
    public enum RenderDisplayState
    {
        Rastering,
        Blending,
        Rendering
    }
}
