// Stand-in for the maker's API (Plegma things): a device on a node and its ports.
using System;
using System.Collections.Generic;

namespace Obdetra.API.Plegma
{
    public class Thing
    {
        public ThingKey ThingKey;
        public List<Port> Ports = new List<Port>();
    }

    public class Port
    {
        public PortKey PortKey;
        /// <summary>The CLR type of the port's value.</summary>
        public Type Type;
    }
}
