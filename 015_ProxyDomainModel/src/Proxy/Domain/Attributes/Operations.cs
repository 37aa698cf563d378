/*
 * Flag set of API operations. Each member is a distinct bit combined with |; Get | GetAll is 24,
 * and All sets the low sixteen bits.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Proxy.Domain.Attributes
{
    [SuppressMessage("Microsoft.Usage", "CA2217:DoNotMarkEnumsWithFlags")]
    [Flags]
    public enum Operations
    {
        None = 0,
        Add = 1,
        Update = 2,
        Delete = 4,
        Get = 8,
        GetAll = 16,
        GetCount = 32,
        All = ushort.MaxValue,
    }
}
