/*
 * Builds an editor description from a live block instance. The type's full name and the
 * class-level UIBasicInfo fill the palette data, and PropertyDescriptor builds the inspector
 * fields from the same block.
 */
using System.Reflection;

namespace Obdetra.Logic.Descriptors
{
    /// <summary>
    /// What the editor shows of a block: its type, the class's UIBasicInfo and its inspector fields.
    /// </summary>
    public class BlockDescriptor
    {
        public string BlockType;
        public string FriendlyName;
        public string Description;
        public UIStencilCategory StencilCategory;
        public string FriendlyImageSource;
        public PropertyDescriptor Properties;

        public BlockDescriptor(Block block, bool OnlyDynamicFields)
        {
            var type = block.GetType();
            BlockType = type.FullName;
            // Passing true also finds an attribute declared on a base class, so a subclass without
            // one shows its base class's name and icon.
            var info = type.GetCustomAttribute<UIBasicInfoAttribute>(true);
            // With no attribute, the four display fields keep their defaults: null strings and the
            // enum's zero value.
            if (info != null)
            {
                FriendlyName = info.FriendlyName;
                Description = info.Description;
                StencilCategory = info.StencilCategory;
                FriendlyImageSource = info.FriendlyImageSource;
            }
            Properties = new PropertyDescriptor(block, OnlyDynamicFields);
        }
    }
}
