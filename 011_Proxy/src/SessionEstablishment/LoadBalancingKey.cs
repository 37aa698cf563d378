/*
 * Wraps a load-balancing key with a display name. Equality and hashing use only the key, so two
 * instances with the same key but different names are equal and share a dictionary slot.
 */
using System;

namespace Proxy.SessionEstablishment
{
    public class LoadBalancingKey
    {
        private readonly string _key;
        private readonly string _readableKeyName;

        public LoadBalancingKey( string key, string readableKeyName )
        {
            if ( key == null )
                throw new ArgumentNullException( "key" );
            if ( readableKeyName == null )
                throw new ArgumentNullException( "readableKeyName" );

            _key = key;
            _readableKeyName = readableKeyName;
        }

        public override string ToString()
        {
            // E.g. key "abc" with readable name "User" gives "User: abc".
            return _readableKeyName + ": " + _key;
        }

        public override bool Equals( object obj )
        {
            var loadBalancingKey = obj as LoadBalancingKey;
            // string.Equals on two strings is ordinal, so "ABC" and "abc" are different keys.
            return loadBalancingKey != null && string.Equals( _key, loadBalancingKey._key );
        }

        public override int GetHashCode()
        {
            return _key.GetHashCode();
        }
    }
}
