/*
 * Sense security actions with their serialized names. Each member after None is a distinct power
 * of two, so values can be OR-ed: Read | Update gives 6, and 6 & Update is nonzero.
 */
using System.Runtime.Serialization;

namespace AppDistributionService.Sense.Model
{
    public enum SecurityActions
    {
        /// <summary>
        /// None is zero, the default of an unset value.
        /// </summary>
        [EnumMember(Value = "None")]
        None = 0,

        [EnumMember(Value = "Create")]
        Create = 1,

        [EnumMember(Value = "Read")]
        Read = 2,

        [EnumMember(Value = "Update")]
        Update = 4,

        [EnumMember(Value = "Delete")]
        Delete = 8,

        [EnumMember(Value = "Export")]
        Export = 16,

        [EnumMember(Value = "Publish")]
        Publish = 32,

        [EnumMember(Value = "ChangeOwner")]
        ChangeOwner = 64,

        [EnumMember(Value = "ChangeRole")]
        ChangeRole = 128,

        [EnumMember(Value = "ExportData")]
        ExportData = 256,

        [EnumMember(Value = "OfflineAccess")]
        OfflineAccess = 512,

        [EnumMember(Value = "Distribute")]
        Distribute = 1024,

        [EnumMember(Value = "Duplicate")]
        Duplicate = 2048
    }
}
