/*
 * Keeps a thread-safe map from connection id to connection data, with each entry tagged by the
 * target host taken from the stream URI. Register adds entries and Get looks one up by id.
 * Deregister removes either a single connection, or every connection whose host matches except
 * those registered with allowHostDeregister set to false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Garvovex.Sense.ExtendedFramework.Extensions;

namespace Proxy.Core.Connection
{
    public sealed class ConnectionRegistry : IConnectionRegistry
    {
        private readonly ConcurrentDictionary<string, ConnectionDataItem> _connectionDataLookUp = new ConcurrentDictionary<string, ConnectionDataItem>();

        public void Register(IConnectionData connectionData, bool allowHostDeregister = true)
        {
            // Connections with no target URI or an empty host are not registered, so Get later
            // returns null for their id.
            if (connectionData.TargetStreamUri == null || String.IsNullOrEmpty(connectionData.TargetStreamUri.Host))
                return;
            // The stored host is the DNS-safe form of the URI host, and host-wide deregistration
            // compares against this value.
            var connectionItem = new ConnectionDataItem(connectionData.TargetStreamUri.DnsSafeHost, connectionData, allowHostDeregister);
            // TryAdd leaves an existing entry in place, so registering a second item under the
            // same connection id keeps the first one.
            _connectionDataLookUp.TryAdd(connectionData.ConnectionId, connectionItem);
        }

        public IEnumerable<IConnectionData> Deregister(string hostName)
        {
            // Find items where hostname match
            var connectionItemsToDeregister = _connectionDataLookUp.Values.Where(item => String.Compare(item.Hostname, hostName, StringComparison.OrdinalIgnoreCase) == 0).ToList();
            // Each match is read again from the map before removal, so its opt-out flag is checked
            // on the current entry; for example, two entries on host A with flags true and false
            // leave only the second one registered.
            connectionItemsToDeregister.ForEach(item =>
            {
                ConnectionDataItem removedItem;
                _connectionDataLookUp.TryGetValue(item.ConnectionData.ConnectionId, out removedItem);
                if (removedItem != null && removedItem.AllowHostDeregister)
                {
                    _connectionDataLookUp.TryRemove(item.ConnectionData.ConnectionId, out removedItem);
                }
            });
            // The returned sequence is projected from the list of matches captured before any
            // removal took place.
            return connectionItemsToDeregister.Select(item => item.ConnectionData);
        }
        /// <summary>
        /// Removes by connection id regardless of the host opt-out flag, and returns null when no
        /// entry had that id.
        /// </summary>
        public IConnectionData Deregister(IConnectionData connectionData)
        {
            ConnectionDataItem removedItem;
            _connectionDataLookUp.TryRemove(connectionData.ConnectionId, out removedItem);
            return removedItem?.ConnectionData;
        }

        public IConnectionData Get(string connectionId)
        {
            ConnectionDataItem item;
            if (!_connectionDataLookUp.TryGetValue(connectionId, out item))
                return null;
            return item.ConnectionData;
        }

        /// <summary>
        /// Pairs the connection data with its host and its opt-out flag for host-wide
        /// deregistration; all three are set only in the constructor.
        /// </summary>
        private class ConnectionDataItem
        {
            public IConnectionData ConnectionData { get; private set; }
            public string Hostname { get; private set; }
            public bool AllowHostDeregister { get; }

            public ConnectionDataItem(string hostname, IConnectionData connectionData, bool allowHostDeregister)
            {
                ConnectionData = connectionData;
                Hostname = hostname;
                AllowHostDeregister = allowHostDeregister;
            }
        }
    }
}
