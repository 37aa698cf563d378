/*
 * Bindable retry settings that CreateRetryPolicy passes to the back-off policy; the generic
 * subclass adds no members, only the TService type parameter.
 */
using Garvovex.ServiceUtils.Persistence.Configuration;

namespace Garvovex.ServiceUtils.Configuration
{
    public class RetryPolicyConfiguration : IRetryPolicyConfiguration
    {
        public int MaxRetries { get; set; }
        public int RetryTimeMs { get; set; }
    }

    public class RetryPolicyConfiguration<TService> : RetryPolicyConfiguration, IRetryPolicyConfiguration<TService>
    { }
}
