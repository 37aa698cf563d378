/*
 * Resolves a service from whichever scope the caller passes, so the instance's lifetime follows
 * that scope; one factory serves the container.
 */
using Autofac;
using Garvovex.Sense.Common.Ioc.Attributes;

namespace Proxy.Ioc
{
    [IoCSingleton]
    public class ScopedFactory : IScopedFactory
    {
        public T Resolve<T>(ILifetimeScope containingScope)
        {
            return containingScope.Resolve<T>();
        }

        public T Resolve<T>(ITreeLifetimeScope containingScope)
        {
            return containingScope.Resolve<T>();
        }
    }
}
