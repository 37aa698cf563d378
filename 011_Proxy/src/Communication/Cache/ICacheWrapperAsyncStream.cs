/*
 * An IAsyncStream that can be disposed and that also hands back its content as a byte array.
 */
using System;
using Garvovex.Sense.Communication.Communication;

namespace Proxy.Communication.Cache
{
    public interface ICacheWrapperAsyncStream : IAsyncStream, IDisposable
    {
        byte[] GetContent();
    }
}
