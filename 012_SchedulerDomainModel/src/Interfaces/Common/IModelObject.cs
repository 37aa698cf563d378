namespace Scheduler.Domain.Model.Interfaces.Common
{
    /// <summary>
    /// Marks the classes and interfaces of the scheduler's repository model; ModelInformationProvider
    /// maps each model interface deriving from it to its class.
    /// </summary>
    public interface IModelObject
    {
    }
}
