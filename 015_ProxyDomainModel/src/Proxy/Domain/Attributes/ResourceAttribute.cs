using System;

namespace Proxy.Domain.Attributes
{
    /// <summary>
    /// Resource attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ResourceAttribute : Attribute
    {
        /// <summary>
        /// Creates new instance of the <see cref="ResourceAttribute"/> class.
        /// </summary>
        public ResourceAttribute()
        {
            // Name and FullName start as null, so readers must handle a resource that has no name
            // set.
            Name = null;
            FullName = null;
            // Operations.All is 65535. It covers every defined flag (1 + 2 + 4 + 8 + 16 + 32 =
            // 63), so every operation is allowed by default.
            Operations = Operations.All;
            IsBidirectionalLink = false;
        }

        /// <summary>
        /// Resource name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Resource full name.
        /// </summary>
        public string FullName { get; set; }

        /// <summary>
        /// Operations supported by the api.
        /// </summary>
        public Operations Operations { get; set; }

        /// <summary>
        /// Indicates whether the resource has a bidirectional link.
        /// </summary>
        public bool IsBidirectionalLink { get; set; }
    }
}
