// Stand-in for the maker's tools library: marker attributes for its database layer.
using System;

namespace Obdetra
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class DB_IgnoreIfDefault : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class DB_IgnoreIfEmpty : Attribute
    {
    }
}
