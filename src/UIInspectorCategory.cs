/*
 * Inspector categories; their integer values serve as property descriptor category indices and
 * order.
 */
namespace Obdetra.Logic
{
    public enum UIInspectorCategory
    {
        Appearance,
        Configuration,
        Hardware_Configuration,
        Description,
    }
}
