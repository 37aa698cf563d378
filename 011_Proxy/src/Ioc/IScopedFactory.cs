/*
 * Resolves a type from either an Autofac lifetime scope or a tree scope.
 */
using Autofac;

namespace Proxy.Ioc
{
    public interface IScopedFactory
    {
        T Resolve<T>(ILifetimeScope containingScope);
        T Resolve<T>(ITreeLifetimeScope containingScope);
    }
}
