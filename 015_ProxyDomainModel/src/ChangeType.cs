namespace Proxy.Domain.Model
{
	/// <summary>
	/// Type of change.
	/// </summary>
	public enum ChangeType
	{
		/// <summary>
		/// Undefined.
		/// </summary>
		Undefined = 0,
		/// <summary>
		/// Item added.
		/// </summary>
		Add = 1,

		/// <summary>
		/// Item updated.
		/// </summary>
		Update = 2,

		/// <summary>
		/// Item deleted.
		/// </summary>
		Delete = 3,
	}
}
