/*
 * Lists four HTTP verbs as enum values: Get, Post, Put and Delete.
 */
namespace Proxy.Communication.Rest
{
    public enum RESTMethod
    {
        Get,
        Post,
        Put,
        Delete
    }
}
