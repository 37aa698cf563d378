/*
 * Subscription calls to the notification service. Adding one returns a string, ping and delete
 * take a string id, and ping reports its outcome as a bool.
 */
using System.Net.Http;
using System.Threading.Tasks;
using AppDistributionService.Notifications.Model;

namespace AppDistributionService.Notifications
{
    public interface INotificationRestClient
    {
        Task<string> AddSubscription(Subscription subscription);
        Task<bool> PingSubscription(string id);
        Task DeleteSubscription(string id);
    }
}
