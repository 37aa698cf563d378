namespace Proxy.Domain.Model
{
	public enum LoadBalancingPurposeEnum
	{
		/// <summary>
		/// The values are implicit (Production = 0, Development = 1, Any = 2), so an unset purpose
		/// reads as Production.
		/// </summary>
		Production, Development, Any,
		// members the proxy (011) uses
		EndUserRequest
	}
}
