using Daldarix.Raytrace.RendererApi.Mapper.Interfaces;
using System.Reflection;

namespace Daldarix.Raytrace.Drawing.Viewer.Interfaces
{
    /// <summary>
    /// The mapper's transactor under the viewport's own name, adding no members of its own.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public interface IViewportTransactor : ITransactor
    {
    }
}
