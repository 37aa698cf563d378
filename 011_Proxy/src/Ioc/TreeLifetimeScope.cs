/*
 * Keeps a tree of Autofac scopes: a new child joins its parent's list, and disposing a node first
 * disposes its children depth-first, then unlinks it from its parent and disposes the Autofac
 * scope.
 */
using System;
using System.Collections.Generic;
using Autofac;

namespace Proxy.Ioc
{
    /// <summary>
    /// Wraps an Autofac scope. Inside a child scope, ITreeLifetimeScope resolves to that child, so
    /// what is built there (a connection, a session) can reach and dispose its own scope. A
    /// disposed child leaves its parent's list.
    /// </summary>
    public sealed class TreeLifetimeScope : ITreeLifetimeScope
    {
        private readonly ILifetimeScope _scope;
        private readonly TreeLifetimeScope _parent;
        private readonly List<TreeLifetimeScope> _children = new List<TreeLifetimeScope>();
        private bool _disposed;

        public TreeLifetimeScope(ILifetimeScope scope) : this(scope, null)
        {
        }

        private TreeLifetimeScope(ILifetimeScope scope, TreeLifetimeScope parent)
        {
            _scope = scope;
            _parent = parent;
        }

        public ITreeLifetimeScope BeginLifetimeScope(string name = null)
        {
            TreeLifetimeScope child = null;
            // The lambda captures child, which is assigned only after the inner scope exists; it
            // runs at resolve time, so it returns the wrapper. ExternallyOwned keeps Autofac from
            // disposing the wrapper when the inner scope ends.
            Action<ContainerBuilder> register = builder => builder.Register(c => (ITreeLifetimeScope)child).As<ITreeLifetimeScope>().ExternallyOwned();
            var inner = name == null ? _scope.BeginLifetimeScope(register) : _scope.BeginLifetimeScope(name, register);
            child = new TreeLifetimeScope(inner, this);
            lock (_children) _children.Add(child);
            return child;
        }

        public bool TryRemoveChildScope(ILifetimeScope lifetimeScope)
        {
            lock (_children)
            {
                // Matches on the wrapped Autofac scope by reference, not on the wrapper; false
                // when the scope is not a direct child.
                var index = _children.FindIndex(c => ReferenceEquals(c._scope, lifetimeScope));
                if (index < 0) return false;
                _children.RemoveAt(index);
                return true;
            }
        }

        public T Resolve<T>()
        {
            return _scope.Resolve<T>();
        }

        public void Dispose()
        {
            TreeLifetimeScope[] children;
            lock (_children)
            {
                // Checked and set under the lock, so a second or concurrent Dispose returns at
                // once.
                if (_disposed) return;
                _disposed = true;
                // Snapshot then clear: each child's Dispose calls back into TryRemoveChildScope,
                // which takes this lock and now finds nothing, so the list is never changed while
                // it is iterated.
                children = _children.ToArray();
                _children.Clear();
            }

            foreach (var child in children) child.Dispose();
            // The root has no parent, so only children unlink themselves.
            _parent?.TryRemoveChildScope(_scope);
            _scope.Dispose();
        }
    }
}
