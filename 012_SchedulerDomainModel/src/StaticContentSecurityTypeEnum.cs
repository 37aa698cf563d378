namespace Scheduler.Domain.Model
{
    public enum StaticContentSecurityTypeEnum
    {
        /// <summary>
        /// Ordered from least to most restricted access.
        /// </summary>
        Open = 0, //No users required
        Normal = 1, //Any user assigned to a task that either uploaded the static content, or that a trigger that has a push static content action for this target
        Closed = 2 //Currently a user can only be assigned to a task when uploading static content, only this user can then access the files in this content.
    }
}
