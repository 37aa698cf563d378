namespace Scheduler.Domain.Model
{
    /// <summary>
    /// User information
    /// </summary>
    public interface IUserInfo
    {
        /// <summary>
        /// Read-only view of a user; every member has only a getter.
        /// </summary>
        string UserDirectory { get; }
        string UserId { get; }
        string CompleteUser { get; }
        /// <summary>
        /// OriginalFormat and EngineFormat expose the same user written in two formats.
        /// </summary>
        string OriginalFormat { get; }
        string EngineFormat { get; }

        /// <summary>
        /// Callers should check this before relying on the string members.
        /// </summary>
        bool IsEmpty { get; }

        /// <summary>
        /// Check whether the full user equals to Sense Scheduler user.
        /// </summary>
        bool IsSchedulerUser { get; }
    }
}
