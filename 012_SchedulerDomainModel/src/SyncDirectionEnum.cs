/*
 * Sync direction: CentralToRim 0, RimToCentral 1, BiDirectional 2.
 */
namespace Scheduler.Domain.Model
{
    public enum SyncDirectionEnum
    {
        CentralToRim = 0,
        RimToCentral = 1,
        BiDirectional = 2
    }
}
