namespace Obdetra.Logic.Descriptors
{
    /// <summary>
    /// An inspector category; two are equal when their Index and Name are.
    /// </summary>
    public class PropertyCategoryDescriptor
    {
        public int Index;
        public string Name;
        public bool IsDynamic;

        public override bool Equals(object obj)
        {
            var other = obj as PropertyCategoryDescriptor;
            return other != null && Index == other.Index && Name == other.Name;
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(Index, Name);
        }
    }
}
