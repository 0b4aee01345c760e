// Stand-in for the host renderer mapper's rendering-settings helpers (IRT mode options, renderer names).
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Common.Interfaces.Raytrace.Data;
using Daldarix.Common.Interfaces.System;

namespace Daldarix.Raytrace.RendererApi.Mapper.Render
{
    public static class RenderingSettingsCommon
    {
        public static void SetIrtFastModeOptions(Options options, IUserSettings userSettings)
        {
            options.AssignAttribute("irt_rendering_mode", IrtRenderingModeEnum.Fast.ToString());
        }

        public static void SetIrtBeautyModeOptions(Options options, IUserSettings userSettings)
        {
            options.AssignAttribute("irt_rendering_mode", IrtRenderingModeEnum.Beauty.ToString());
        }
    }

    public static class RenderingMethodExtensions
    {
        public static string ToRendererName(this RenderingMethodEnum renderingMethod)
        {
            return renderingMethod.ToString().ToLowerInvariant();
        }
    }
}
