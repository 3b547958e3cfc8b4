namespace Obdetra.Logic
{
    using Obdetra.API.Plegma;

    /// <summary>
    /// Order here sets inspector category order, since categories sort by this value.
    /// </summary>
    public enum UIInspectorCategory
    {
        Appearance,
        Configuration,
        Hardware_Configuration,
        Description,
    }
}
