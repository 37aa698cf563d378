namespace Scheduler.Master.Util
{
    using System;

    /// <summary>
    /// Timeout helper.
    /// </summary>
    public interface ITimeout
    {
        /// <summary>
        /// Calculates the point in time that the timoeut should occur.
        /// </summary>
        /// <param name="startTime">The point in time that the operation started.</param>
        /// <param name="timeSpan">Time to wait for the timeout (default = Timespan.Zero).</param>
        /// <returns>A <see cref="DateTime"/> representing the timeout time.</returns>
        DateTime TimeoutTime(DateTime startTime, TimeSpan? timeSpan = null);

        /// <summary>
        /// Start timout scheduling.
        /// </summary>
        /// <param name="startTime">The point in time that the operation started.</param>
        /// <param name="timeoutAction">The action to call on timeout.</param>
        /// <param name="timeSpan">Time to wait for the timeout (default = Timespan.Zero).</param>
        /// <returns>A <see cref="DateTime?"/> representing the timeout time (or null if no timeout has been scheduled).</returns>
        DateTime? Start(DateTime startTime, Action timeoutAction, TimeSpan? timeSpan = null);

        /// <summary>
        /// Stop timout scheduling.
        /// </summary>
        void Stop();

        /// <summary>
        /// Stop timout scheduling and synchronously wait for
        /// outstanding timeouts to complete.
        /// </summary>
        void Release();
    }
}
