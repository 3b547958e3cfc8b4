namespace Obdetra.Logic.Descriptors
{
    /// <summary>
    /// One inspector field: a block member as the editor shows it.
    /// </summary>
    public class PropertyFieldDescriptor
    {
        public int CategoryIndex;
        public string Name;
        public PropertyEditType Type;
        public object Value;
        public bool Readonly;
        public string MemberName;
        public object Options;
        public string Description;
        public bool IsAdvanced;
        public bool IsDynamic;
        public string[] Tags;

        /// <summary>Same member, shown under the same name in the same category.</summary>
        public bool SeemsEqual(PropertyFieldDescriptor other)
        {
            return other != null && MemberName == other.MemberName && Name == other.Name && CategoryIndex == other.CategoryIndex;
        }

        /// <summary>Takes the other field's value when the two seem equal.</summary>
        public bool UpdateIfSeemsEqual(PropertyFieldDescriptor other)
        {
            if (!SeemsEqual(other))
                return false;
            Value = other.Value;
            return true;
        }
    }
}
