namespace Scheduler.Domain.Model
{
    /// <summary>
    /// The numbers are what get stored, so existing values must not be renumbered.
    /// </summary>
    public enum PersistenceModeEnum
    {
        LegacyPersistence = 0, //The existing mork and original app storage persistence, before the change that happened in 26.11.2015
        SingleQvf = 1, //One single qvf holding all data model and data.
        SplitQvf = 2 //Separate models qvf for each app and one Datafiles qvf for each app to hold runtime data and snapshot history.
    }
}
