namespace Scheduler.Master.Task
{
    /// <summary>
    /// The different levels of session completion.
    /// </summary>
    public enum TaskSessionProgress
    {
        /// <summary>
        /// Session triggered
        /// </summary>
        Triggered,

        /// <summary>
        /// Session succeeded
        /// </summary>
        Success,

        /// <summary>
        /// Session failed
        /// </summary>
        Failure,

        /// <summary>
        /// Session was aborted
        /// </summary>
        Aborted
    }
}
