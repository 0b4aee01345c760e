// Stand-in for small host services: command line, unique namer, slow frame notice, interface editing state, current viewport context and image loading.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Daldarix.Common.Interfaces.IO
{
    public interface ICommandLine
    {
        string GetOption(string name);
    }

    // Options are "-name", "-name=value" or "/name"; a flag without value answers "".
    public class CommandLine : ICommandLine
    {
        private readonly Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CommandLine(params string[] args)
        {
            foreach (var arg in args)
            {
                if (arg.Length < 2 || (arg[0] != '-' && arg[0] != '/'))
                {
                    continue;
                }
                var text = arg.TrimStart('-', '/');
                var equals = text.IndexOf('=');
                if (equals < 0)
                {
                    options[text] = string.Empty;
                }
                else
                {
                    options[text.Substring(0, equals)] = text.Substring(equals + 1);
                }
            }
        }

        public string GetOption(string name)
        {
            string value;
            return options.TryGetValue(name, out value) ? value : null;
        }
    }
}

namespace Daldarix.Common.DataModel.DataModels
{
    public interface IUniqueNamer
    {
        string MakeUnique(string name);
    }

    // Appends the lowest number not handed out before: "scene" gives "scene1", then "scene2".
    public class UniqueNamer : IUniqueNamer
    {
        private readonly HashSet<string> used = new HashSet<string>();

        public string MakeUnique(string name)
        {
            var number = 1;
            while (used.Contains(name + number))
            {
                number++;
            }
            var unique = name + number;
            used.Add(unique);
            return unique;
        }
    }
}

namespace Daldarix.Common.Interfaces.Threading
{
    public interface ISlowFrameManager
    {
        void NextFrameWillBeParticularlySlow();
    }

    // Counts the notices.
    public class SlowFrameManager : ISlowFrameManager
    {
        public int SlowFrameCount { get; private set; }

        public void NextFrameWillBeParticularlySlow()
        {
            SlowFrameCount++;
        }
    }
}

namespace Daldarix.Common.Interfaces.UI
{
    public interface IInterfaceEditingState : INotifyPropertyChanged
    {
        bool IsEditing { get; }
    }

    public class InterfaceEditingState : IInterfaceEditingState
    {
        private bool isEditing;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsEditing
        {
            get { return isEditing; }
            set
            {
                if (isEditing != value)
                {
                    isEditing = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsEditing"));
                }
            }
        }
    }
}

namespace Daldarix.Common.Interfaces
{
    public interface ICurrentViewportContextProvider
    {
        Daldarix.ObjectPanarchy.Panarchy.IContext FindVisibleViewportViewContext();
    }

    // Answers the view context the host marks as visible (null when none is).
    public class CurrentViewportContextProvider : ICurrentViewportContextProvider
    {
        public Daldarix.ObjectPanarchy.Panarchy.IContext VisibleViewportViewContext { get; set; }

        public Daldarix.ObjectPanarchy.Panarchy.IContext FindVisibleViewportViewContext()
        {
            return VisibleViewportViewContext;
        }
    }
}

namespace Daldarix.Common.Interfaces.Image
{
    using Daldarix.Common.Interfaces.Progress;
    using Daldarix.Exchange.Imaging.Types;

    public interface IImageManager
    {
        Daldarix.Exchange.Imaging.Types.Image LoadImage(string path, IProgressState progressState);
    }

    // Reads the file with System.Drawing into 8-bit B, G, R, A pixels, top row first.
    public class ImageManager : IImageManager
    {
        public Daldarix.Exchange.Imaging.Types.Image LoadImage(string path, IProgressState progressState)
        {
            using (var bitmap = new global::System.Drawing.Bitmap(path))
            {
                var buffer = new ImageBuffer(ImageBufferFormat.Single, bitmap.Width, bitmap.Height);
                for (var y = 0; y < bitmap.Height; y++)
                {
                    for (var x = 0; x < bitmap.Width; x++)
                    {
                        var pixel = bitmap.GetPixel(x, y);
                        var index = (y * bitmap.Width + x) * 4;
                        buffer.PixelData[index] = pixel.B;
                        buffer.PixelData[index + 1] = pixel.G;
                        buffer.PixelData[index + 2] = pixel.R;
                        buffer.PixelData[index + 3] = pixel.A;
                    }
                }
                return new Daldarix.Exchange.Imaging.Types.Image { PrimaryImageBuffer = buffer };
            }
        }
    }
}
