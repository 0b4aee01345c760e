// Stand-in for the engine's draw control manipulation services: the draw control controller and picker the view context declares.
namespace Daldarix.UDrive.Manipulate.Interfaces
{
    public interface IDrawControlPicker
    {
    }
}

namespace Daldarix.UDrive.Manipulate.Manage
{
    using Daldarix.UDrive.Manipulate.Interfaces;

    public class DrawControlController
    {
    }

    public class DrawControlPicker : IDrawControlPicker
    {
    }
}
