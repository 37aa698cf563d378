/*
 * Holds the repository service's synchronization settings, a synchronization interval, a snapshot
 * time interval and a snapshot size interval, with the standard repository ID, timestamps and
 * modifier name, serialized as a data contract. The constructor fills in fixed defaults, and
 * Equals and GetHashCode compare and mix exactly these three values on top of the base object.
 */
using System;
using System.Runtime.Serialization;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;

namespace Scheduler.Domain.Model
{
    [DataContract]
    [Resource(Name = "Synchronization", FullName = "RepositoryService.Settings.Synchronization")]
    public class RepositoryServiceSettingsSynchronization : AbstractRepositoryObject
    {
        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }
        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }
        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }
        [DataMember(Name = "modifiedByUserName")]
        public override string ModifiedByUserName { get; set; }
        [DataMember(Name = "synchronizationInterval")]
        public int SynchronizationInterval { get; set; }
        [DataMember(Name = "snapshotTimeInterval")]
        public int SnapshotTimeInterval { get; set; }
        /// <summary>
        /// The only long member, so it can hold values above int range; its hash is still folded
        /// into an int below.
        /// </summary>
        [DataMember(Name = "snapshotSizeInterval")]
        public long SnapshotSizeInterval { get; set; }

        public RepositoryServiceSettingsSynchronization()
        {
            ID = Guid.Empty;
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";

            // Default values
            this.SynchronizationInterval = 15000;
            // Written as the product 4 * 60 * 60, which evaluates to 14400.
            this.SnapshotTimeInterval = 4 * 60 * 60;
            this.SnapshotSizeInterval = 10000;
        }

        public override bool Equals(Object obj)
        {
            RepositoryServiceSettingsSynchronization other = obj as RepositoryServiceSettingsSynchronization;
            return ((other != null) &&
                    (base.Equals(other)) &&
                    (this.SynchronizationInterval.Equals(other.SynchronizationInterval)) &&
                    (this.SnapshotTimeInterval.Equals(other.SnapshotTimeInterval)) &&
                    (this.SnapshotSizeInterval.Equals(other.SnapshotSizeInterval)));
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                // The default 15000 contributes 15000 × 397 = 5955000, well inside int range, and
                // the default 14400 contributes 5716800.
                hashCode = hashCode ^ (SynchronizationInterval.GetHashCode() * 397);
                hashCode = hashCode ^ (SnapshotTimeInterval.GetHashCode() * 397);
                // long.GetHashCode folds the 64-bit value into an int by XORing its low and high
                // halves, so the default 10000 hashes to 10000 before being multiplied by 397,
                // unchecked.
                hashCode = hashCode ^ (SnapshotSizeInterval.GetHashCode() * 397);
                return hashCode;
            }
        }
    }
}
