namespace Obdetra.Logic.Descriptors
{
    /// <summary>
    /// Markdown text, shown by the inspector as formatted help.
    /// </summary>
    public class Markdown
    {
        public string Value;
    }
}
