/*
 * Describes a matched route: whether it yields no content, its logging use case, its audit flag,
 * and how to invoke it.
 */
using Garvovex.Sense.Common.Logging;
using Proxy.Core;

namespace Proxy.Api
{
    public interface IRestMethodInstance
    {
        bool NoContent { get; }
        UseCase LoggingUseCase { get; }
        bool AuditActivityEnabled { get; }
        void Invoke(IPersonalApi personalApi, AsyncHandler<string> asyncHandler);
    }
}
