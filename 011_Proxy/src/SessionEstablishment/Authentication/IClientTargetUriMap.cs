/*
 * Declares a map from generated string ids to Uris: create an id for a Uri, then look the Uri up
 * by id, with one variant that also removes the entry.
 */
using Proxy.Core;
using System;

namespace Proxy.SessionEstablishment.Authentication
{
    public interface IClientTargetUriMap
    {
        string CreateTargetId(Uri uri);
        Uri GetAndRemoveTargetUri(string id);
        Uri GetTargetUri(string id);
    }
}
