/*
 * Exposes the base Transactor, built on the renderer API provider, through the viewport transactor
 * interface without adding behavior.
 */
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;
using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using Daldarix.Raytrace.RendererApi.Mapper.Mappers;

namespace Daldarix.Raytrace.Drawing.Viewer.View
{
    public class ViewportTransactor : Transactor, IViewportTransactor
    {
        public ViewportTransactor(IRendererApiProvider rendererApiProvider) : base(rendererApiProvider)
        {
        }
    }
}
