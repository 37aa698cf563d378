/*
 * Each action has its own bit, so a combined value is a sum: Read plus Update is 6, and None (0)
 * means no action at all.
 */
using System;
using System.Runtime.Serialization;

namespace QdcCatalogService.Sense.Model
{
    /// <summary>
    /// Actions a security rule grants; a rule may combine several.
    /// </summary>
    [Flags]
    public enum SecurityActions
    {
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

        /// <summary>
        /// Powers of two from 1 up to 2048 keep every bit distinct; a new action would need the
        /// next free bit, 4096.
        /// </summary>
        [EnumMember(Value = "Distribute")]
        Distribute = 1024,

        [EnumMember(Value = "Duplicate")]
        Duplicate = 2048
    }
}
