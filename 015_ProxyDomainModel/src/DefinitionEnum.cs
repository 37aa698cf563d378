namespace Proxy.Domain.Model
{
	/// <summary>
	/// Type of definition.
	/// </summary>
	public enum DefinitionEnum
	{
		/// <summary>
		/// Scheduler master.
		/// </summary>
		SchedulerMaster = 0,

		/// <summary>
		/// Licence maintenance.
		/// </summary>
		LicenceMaintenance = 1,

		/// <summary>
		/// User synchronization.
		/// </summary>
		UserSync = 2,

		/// <summary>
		/// Node registration.
		/// </summary>
		NodeRegistration = 3,

		/// <summary>
		/// App management.
		/// </summary>
		AppManagement = 4,

		/// <summary>
		/// Clean database.
		/// </summary>
		CleanDatabase = 5
	}
}
