/*
 * Lets hash-based collections treat two inspector fields as the same when they name the same
 * member in the same category, whatever their values.
 */
using System.Collections.Generic;

namespace Obdetra.Logic.Descriptors
{
    /// <summary>
    /// Compares inspector fields by PropertyFieldDescriptor.SeemsEqual.
    /// </summary>
    public class PropertyFieldDescriptorWeakComparator : IEqualityComparer<PropertyFieldDescriptor>
    {
        public bool Equals(PropertyFieldDescriptor x, PropertyFieldDescriptor y)
        {
            // Two nulls are equal; a null on only one side is unequal.
            return x == null ? y == null : x.SeemsEqual(y);
        }

        public int GetHashCode(PropertyFieldDescriptor obj)
        {
            // Hashes exactly the three members SeemsEqual compares, so fields that seem equal
            // always share a hash.
            return System.HashCode.Combine(obj.MemberName, obj.Name, obj.CategoryIndex);
        }
    }
}
