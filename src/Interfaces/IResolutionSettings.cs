/*
 * Resolution settings with change notification: a full Int2 resolution, a single-integer
 * small-mode resolution, and a Save method.
 */
using System.ComponentModel;
using System.Reflection;
using Daldarix.Common.Base.Types;

namespace Daldarix.Raytrace.Drawing.Viewer.Interfaces
{
    [Obfuscation(Exclude = true)]
    public interface IResolutionSettings:INotifyPropertyChanged
    {
        Int2 Resolution {get;set;}
        int SmallModeResolution {get;set;}
        void Save();
    }
}
