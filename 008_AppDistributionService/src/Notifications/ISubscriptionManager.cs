using System.Threading.Tasks;

namespace AppDistributionService.Notifications
{
    /// <summary>
    ///     Defines an interface to manage notification subscriptions.
    /// </summary>
    public interface ISubscriptionManager
    {
        /// <summary>
        ///     Creates or updates consumer notification subscriptions.
        /// </summary>
        /// <returns></returns>
        Task AddSubscriptions();

        /// <summary>
        ///     Deletes consumer notification subscriptions.
        /// </summary>
        /// <returns></returns>
        Task RemoveSubscriptions();

        /// <summary>
        /// Returns whether the subscriptions are still alive; callers decide what to do on false.
        /// </summary>
        Task<bool> KeepAlive();
    }
}
