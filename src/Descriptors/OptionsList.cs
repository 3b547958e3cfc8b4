using System.Collections.Generic;

namespace Obdetra.Logic.Descriptors
{
    /// <summary>
    /// The choices an inspector field offers.
    /// </summary>
    public class OptionsList
    {
        public List<string> Options;
    }
}
