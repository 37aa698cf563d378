/*
 * Declares the enums shared across the domain model and two interfaces, IAppComponent and IEvent,
 * that extend IModelObject with identity, audit and content members.
 */
using System;
using Scheduler.Domain.Model.Interfaces.Common;

namespace Scheduler.Domain.Model
{

    /// <summary>
    /// Unknown is zero, so an unset FileTypeEnum field reads as Unknown.
    /// </summary>
    public enum FileTypeEnum
    {
        Unknown = 0,
        Log = 1,
        StaticContent = 2,
        AppObject = 3,
        AppDataSegment = 4,
        App = 5,
        AppInternal = 6
    };

    /// <summary>
    /// Schema is zero, so an event whose type was never set counts as Schema.
    /// </summary>
    public enum EventTypeEnum
    {
        Schema = 0,
        Composite = 1
    };


    public enum ArchitectureEnum
    {
        Undefined = 0,
        x86 = 1,
        x64 = 2
    };


    /// <summary>
    /// SchedulerMaster is zero and so is the value of an unset DefinitionEnum.
    /// </summary>
    public enum DefinitionEnum
    {
        SchedulerMaster = 0,
        LicenceMaintenance = 1,
        UserSync = 2,
        NodeRegistration = 3,
        AppManagement = 4,
        CleanDatabase = 5
    };
    public enum CreationTypeEnum
    {
        Installed = 0,
        Added = 1
    };

    public enum ChangeType
    {
        Undefined = 0,
        Add = 1,
        Update = 2,
        Delete = 3
    }

    /// <summary>
    /// ObserveDaylightSavingTime is zero and is what an unset value means.
    /// </summary>
    public enum DaylightSavingTimeEnum
    {
        ObserveDaylightSavingTime = 0,
        PermanentStandardTime = 1,
        PermanentDaylightSavingTime = 2
    }
    /// <summary>
    /// Implementers hold a back-reference to their App and a long Size, so sizes above int range
    /// fit.
    /// </summary>
    public interface IAppComponent : IModelObject
    {
        Guid ID { get; set; }
        DateTime CreatedDate { get; set; }
        DateTime ModifiedDate { get; set; }
        string ModifiedByUserName { get; set; }
        string Name { get; set; }
        string EngineObjectId { get; set; }
        App App { get; set; }
        string ContentHash { get; set; }
        long Size { get; set; }
    }

    /// <summary>
    /// IEvent exposes three separate task references; the interface itself does not limit how many
    /// are set at once.
    /// </summary>
    public interface IEvent : IModelObject
    {
        Guid ID { get; set; }
        DateTime CreatedDate { get; set; }
        DateTime ModifiedDate { get; set; }
        string ModifiedByUserName { get; set; }
        string Name { get; set; }
        bool Enabled { get; set; }
        EventTypeEnum EventType { get; set; }
        ReloadTask ReloadTask { get; set; }
        UserSyncTask UserSyncTask { get; set; }
        ExternalProgramTask ExternalProgramTask { get; set; }
    }
    public enum DetailsTypeEnum
    {
        Error = 0,
        Warning = 1,
        Information = 2
    }

    public enum ContentLibraryType
    {
        ContentLibrary = 0,
        AppContent = 1,
        SharedContent = 2,
        Extension = 3
    }
    public enum CachePolicyEnum
    {
        Normal = 0,
        MustRevalidate = 1,
        PrivateNormal = 2,
        PrivateMustRevalidate = 3,
        NoStore = 4
    }
}
