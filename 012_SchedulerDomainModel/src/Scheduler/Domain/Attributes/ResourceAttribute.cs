/*
 * Class-only attribute that stores a resource Name and FullName, both null until set by the
 * attribute usage.
 */
using System;

namespace Scheduler.Domain.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ResourceAttribute : Attribute
    {
        public ResourceAttribute()
        {
            Name = null;
            FullName = null;
        }

        public string Name { get; set; }
        public string FullName { get; set; }
    }
}
