// Stand-in for the maker's API (Plegma): user events, settings and account levels.
using System;

namespace Obdetra.API.Plegma
{
    /// <summary>
    /// Data holders for a graph error, a setting and account levels.
    /// </summary>
    public class EvUserGraphException
    {
        public string ErrorMsg;
    }

    public class ConfigParameter
    {
        public string Name;
        public object Value;
        public string Description;
    }

    public enum eObdetraAccountAccessLevel
    {
        NooBee,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class MinAcctLevelAttribute : Attribute
    {
        public readonly eObdetraAccountAccessLevel Level;

        public MinAcctLevelAttribute(eObdetraAccountAccessLevel Level)
        {
            this.Level = Level;
        }
    }
}
