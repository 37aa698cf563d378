/*
 * Hands out a new unit of work from an injected factory delegate on each call, and returns null
 * instead of throwing when no delegate was given.
 */
using System;

namespace AppDistributionService.DataAccess
{
    public class SessionProvider : ISessionProvider
    {
        private readonly Func<IUnitOfWork> _activator;

        public SessionProvider(Func<IUnitOfWork> activator)
        {
            _activator = activator;
        }

        public IUnitOfWork CreateUnitOfWork()
        {
            return _activator?.Invoke();
        }
    }
}
