namespace Scheduler.Domain.Model
{
    //Used also as bit values
    public enum SyncStatusEnum
    {
       /// <summary>
       /// As bits, ExternalFetch 1 OR DBStore 2 gives 3; Idle 0 sets no bit.
       /// </summary>
       Idle=0,
       ExternalFetch=1,
       DBStore=2
    } 
}
