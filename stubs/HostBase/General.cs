// Stand-in for the host general helpers: property-changed raising, BindableObject, VoidDelegate, LongDirectory and StreamOperations.
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace Daldarix.Common.Base.General
{
    public delegate void VoidDelegate();

    public static class PropertyChangedExtensions
    {
        public static void RaisePropertyChanged(this PropertyChangedEventHandler handler, object sender, string propertyName)
        {
            handler?.Invoke(sender, new PropertyChangedEventArgs(propertyName));
        }

        // Without a name, the calling member's name is raised.
        public static void RaiseThisPropertyChanged(this PropertyChangedEventHandler handler, object sender, [CallerMemberName] string propertyName = null)
        {
            handler?.Invoke(sender, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class BindableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaiseThisPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged.RaisePropertyChanged(this, propertyName);
        }
    }

    public static class LongDirectory
    {
        public static string[] GetFiles(string path, string searchPattern)
        {
            return Directory.GetFiles(path, searchPattern);
        }
    }

    public static class StreamOperations
    {
        public static void WriteStreamToFile(Stream stream, string path)
        {
            using (var file = File.Create(path))
            {
                stream.CopyTo(file);
            }
        }
    }
}
