namespace Proxy.Domain.Model
{
    /// <summary>
    /// Marks the classes of the proxy's repository model; the REST layer finds the model types through it.
    /// </summary>
    public interface IProxyModelObject
    {
    }
}
