// Stand-in for the host product, feature and system information services (basic edition: every feature flag off).
namespace Daldarix.Common.Interfaces.Framework
{
    public interface IFeatureSettings
    {
        bool SupportsAnimation { get; }
        bool SupportsPhysics { get; }
    }

    public interface IComposerProductSettings
    {
        IFeatureSettings FeatureSettings { get; }
    }

    // The basic edition: all flags start off; only a test's own assignment turns one on.
    public class FeatureSettings : IFeatureSettings
    {
        public bool SupportsAnimation { get; set; }
        public bool SupportsPhysics { get; set; }
    }

    public class ComposerProductSettings : IComposerProductSettings
    {
        public FeatureSettings FeatureSettings { get; } = new FeatureSettings();

        IFeatureSettings IComposerProductSettings.FeatureSettings
        {
            get { return FeatureSettings; }
        }
    }
}

namespace Daldarix.Common.Interfaces.System
{
    using Daldarix.Common.Interfaces.Framework;

    public interface IRenderingProductSettings
    {
        IFeatureSettings FeatureSettings { get; }
    }

    public interface ISystemInfo
    {
    }

    public interface ICudaInfo
    {
    }

    public class RenderingProductSettings : IRenderingProductSettings
    {
        public FeatureSettings FeatureSettings { get; } = new FeatureSettings();

        IFeatureSettings IRenderingProductSettings.FeatureSettings
        {
            get { return FeatureSettings; }
        }
    }

    public class SystemInfo : ISystemInfo
    {
    }

    public class CudaInfo : ICudaInfo
    {
    }
}
