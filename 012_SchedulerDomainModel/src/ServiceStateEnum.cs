/*
 * Service states with explicit values, running from Initializing at zero to Unknown at five.
 */
namespace Scheduler.Domain.Model
{
    public enum ServiceStateEnum
    {
        Initializing = 0,
        CertificatesNotInstalled = 1,
        Running = 2,
        NoCommunication = 3,
        Disabled = 4,
        Unknown = 5 
    }
}
