using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace Repository.UserDirectoryConnectors.LDAP.Wrappers
{
    /// <summary>An entry of the directory, over a DirectoryEntry.</summary>
    public class LDAPNode : IDisposable
    {
        public LDAPNode(DirectoryEntry entry)
        {
            Entry = entry;
        }

        public DirectoryEntry Entry { get; }

        /// <summary>
        /// Reading it binds to the entry, so it throws when the entry cannot be reached. Mono has no
        /// native object: there reading the entry's name binds and checks that the entry exists.
        /// </summary>
        public object NativeObject
        {
            get
            {
                try
                {
                    return Entry.NativeObject;
                }
                catch (NotImplementedException)
                {
                    return Entry.Name;
                }
            }
        }

        public string Path => Entry.Path;

        public PropertyCollection Properties => Entry.Properties;

        public IList<LDAPNode> Children => Entry.Children.Cast<DirectoryEntry>().Select(child => new LDAPNode(child)).ToList();

        /// <summary>False when the entry has no children or they cannot be listed.</summary>
        public bool HasChildren()
        {
            try
            {
                return Entry.Children.Cast<DirectoryEntry>().Any();
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            LDAPSearcher.DisposeConnected(Entry);
        }
    }
}
