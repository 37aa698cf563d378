namespace Garvovex.ServiceUtils.Persistence.Configuration
{
    /// <summary>
    /// Number of retries and the base delay of the exponential back-off.
    /// </summary>
    public interface IRetryPolicyConfiguration
    {
        int MaxRetries { get; set; }
        int RetryTimeMs { get; set; }
    }

    /// <summary>
    /// Retry settings of one service, so each can be injected on its own.
    /// </summary>
    public interface IRetryPolicyConfiguration<TService> : IRetryPolicyConfiguration
    {
    }
}
