// Stand-in for the maker's tools library (TypeCache): records the assemblies handed to it.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Obdetra
{
    public static class TypeCache
    {
        public static readonly HashSet<Assembly> EntryAssemblies = new HashSet<Assembly>();

        public static void AddEntryAssembly(Type Type)
        {
            lock (EntryAssemblies)
                EntryAssemblies.Add(Type.Assembly);
        }
    }
}
