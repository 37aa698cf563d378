/*
 * Lists the ten counters that IPerformanceInfo and IProxyPerformanceCounterPool take as keys, with
 * default int values 0 through 9, so inserting a member shifts the values of every member after
 * it.
 */
namespace Proxy.Monitoring
{
    public enum ProxyPerformanceCounter
    {
        ActiveConnections,
        ActiveStreams,
        ActiveSessions,
        LoadBalancingDecisions,
        PrintingLoadBalancingDecisions,
        Tickets,
        ActiveClientWebsockets,
        ActiveEngineWebsockets,
        WorkerThreads,
        HandleCount
    }
}
