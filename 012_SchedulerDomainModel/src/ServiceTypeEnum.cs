namespace Scheduler.Domain.Model
{
    //The order is important. It corresponds to the bit representation in the logging entries.
    public enum ServiceTypeEnum
    {
        /// <summary>
        /// Implicit values 0 to 5; reordering changes what existing log entries decode to.
        /// </summary>
        Repository, //0
        Proxy, //1
        Scheduler, //2
        Engine, // 3
        AppMigration, //4
        Printing, //5
    };
}
