/*
 * Enumerates fourteen stencil categories, from Input through Groups; numeric values follow
 * declaration order starting at zero.
 */
namespace Obdetra.Logic
{
    public enum UIStencilCategory
    {
        Input,
        Logic,
        Output,
        Image_Processing,
        Image_Analytics,
        Database,
        Communication,
        Rest_Services,
        A2MCU_Driver_Library,
        Meta,
        Admin,
        Node,
        Shared,
        Groups
    }
}
