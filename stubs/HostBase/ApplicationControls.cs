// Stand-in for host application-layer helpers: the drag-and-drop state and the material distillation controller.

namespace Daldarix.Presentation.BasicControls
{
    public class DragDropController
    {
        public static DragDropController Instance { get; } = new DragDropController();

        public bool DragDropInProgress { get; set; }
    }
}

namespace Daldarix.Rendering.ApplicationLayer.Controllers
{
    public static class DistillationManager
    {
        // Distillation bakes a material into textures; the stand-in has nothing to bake.
        public static void DistillSync(Daldarix.Common.DataModel.DataModels.InventoryMaterialDataModel material)
        {
        }
    }
}
