/*
 * Produces WPF BitmapImage snapshots of the render view, each taking an IProgressState;
 * DrawingSnapshot alone also takes a requested System.Windows.Size.
 */
using Daldarix.Common.Interfaces.Progress;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Daldarix.Raytrace.Drawing.Viewer.Snapshot
{
    [Obfuscation(Exclude = true)]
    public interface IRenderSnapshotManager
    {
        BitmapImage CompositedSnapshot(IProgressState progressState);
        BitmapImage Snapshot(IProgressState progressState);
        BitmapImage DrawingSnapshot(IProgressState progressState, System.Windows.Size resolution);
    }
}
