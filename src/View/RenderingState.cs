/*
 * NotReady is declared first, so it is the default value.
 */
namespace Daldarix.Raytrace.Drawing.Viewer.View
{
  [System.Reflection.Obfuscation(Exclude = true)]
  public enum RenderingState
  {
    NotReady,
    Idle,
    PreRender,
    Rendering,
    PostRender
  } 
}
