/*
 * Exposes one method returning a float estimate of the current view's complexity.
 */
using System.Reflection;

namespace Daldarix.Raytrace.Drawing.Viewer.Interfaces
{
    [Obfuscation(Exclude = true)]
    public interface IViewComplexityHeuristicAnalyzer
    {
        float EstimateCurrentViewComplexity();
    }
}
