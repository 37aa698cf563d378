namespace Proxy.Domain.Model
{
    /// <summary>
    /// Members have implicit values from 0 (Unknown) to 6 (AppInternal). Inserting a member shifts
    /// every value after it, so new members go at the end.
    /// </summary>
    public enum FileTypeEnum
    {
        /// <summary>
        /// Unknown file type.
        /// </summary>
        Unknown,

        /// <summary>
        /// Log file.
        /// </summary>
        Log,

        /// <summary>
        /// Static content file.
        /// </summary>
        StaticContent,


        /// <summary>
        /// App object.
        /// </summary>
        AppObject,

        /// <summary>
        /// App data segment.
        /// </summary>
        AppDataSegment,

        /// <summary>
        /// App.
        /// </summary>
        App,

        /// <summary>
        /// App internal.
        /// </summary>
        AppInternal,
    }
}
