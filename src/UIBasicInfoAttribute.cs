using System;

namespace Obdetra.Logic
{
    /// <summary>
    /// How the editor shows a block class (palette) or one of its members (inspector).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
    public class UIBasicInfoAttribute : Attribute
    {
        public bool IsVisible;
        public bool IsAdvanced;
        public bool IsReadonly;
        public string FriendlyName;
        public string Description;
        public string FriendlyImageSource;
        public UIInspectorCategory InspectorCategory;
        public UIStencilCategory StencilCategory;
        public string[] Tags;
    }
}
