/*
 * Declares a disposable scope over Autofac that opens child scopes of its own type, removes a
 * child scope and resolves services.
 */
using Autofac;
using System;

namespace Proxy.Ioc
{
    public interface ITreeLifetimeScope : IDisposable
    {
        ITreeLifetimeScope BeginLifetimeScope(string name = null);
        bool TryRemoveChildScope(ILifetimeScope lifetimeScope);
        T Resolve<T>();
    }
}
