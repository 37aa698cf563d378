/*
 * Error kinds with explicit numeric values, so their numbers stay fixed even if members are
 * reordered.
 */
namespace Scheduler.EngineWrapper.Model
{
	public enum ErrorDataCode
	{
		Error = 0,
		Warning = 1,
		CircularReference = 2
	}
}
