namespace Proxy.Domain.Model
{
	/// <summary>
	/// Indicates whether server node has been added or installed.
	/// </summary>
	public enum CreationTypeEnum
	{
		/// <summary>
		/// Server node has been installed.
		/// </summary>
		Installed = 0,

		/// <summary>
		/// Server node has been added.
		/// </summary>
		Added = 1,
	}
}
