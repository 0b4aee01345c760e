// Stand-in for the host's localized rendering resources: every resource answers with its own name.
using System.Runtime.CompilerServices;
using Daldarix.LocalizationResources;

namespace Daldarix.LocalizationResources
{
    public static class ResourceText
    {
        public static string Get([CallerMemberName] string name = null)
        {
            return name;
        }
    }
}

namespace Daldarix.LocalizationResources.RenderingResources
{
    public static class RenderingOptionsResource
    {
        public static string NeurayRenderDriver_Uploading_data_for_Cluster_rendering_StatusMessage => ResourceText.Get();

        public static string NRD_BoostUpload => ResourceText.Get();
    }
}
