namespace Proxy.Domain.Model
{
    public enum AccessContextEnum
    {
        /// <summary>
        /// The values are implicit (Application = 0, Default = 1), so reordering them changes the
        /// stored numbers.
        /// </summary>
        Application, Default,
        // members the proxy (011) uses
        Ui,
        Api
    }
}
