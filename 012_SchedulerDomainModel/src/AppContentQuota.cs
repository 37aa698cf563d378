/*
 * Represents two size limits, one for a single file and one for a whole library, as a repository
 * entity serialized under the camel-case DataMember names. Both limits start at -1, and this class
 * gives that value no further meaning. Equality and hashing combine the base result with the two
 * limits only.
 */
using Newtonsoft.Json;
using Garvovex.Sense.ExtendedFramework;
using Garvovex.Sense.ExtendedFramework.Attributes;
using Scheduler.Domain.Attributes;
using Scheduler.Domain.Model.Interfaces.Common;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Scheduler.Domain.Model
{
    [DataContract, Resource(Name = "AppContentQuota", FullName = "AppContentQuota")]
    public class AppContentQuota : AbstractRepositoryObject
    {
        /* Standard Entity Items */

        [InCondensed]
        [DataMember(Name = "id")]
        public override Guid ID { get; set; }

        [DataMember(Name = "createdDate")]
        public override DateTime CreatedDate { get; set; }

        [DataMember(Name = "modifiedDate")]
        public override DateTime ModifiedDate { get; set; }

        [DataMember(Name = "modifiedByUserName")]
        public override String ModifiedByUserName { get; set; }

        [DataMember(Name = "customProperties")]
        public List<CustomPropertyValue> CustomProperties { get; set; }


        /* AppContentQuota */

        [InCondensed]
        [DataMember(Name = "maxFileSize")]
        public long MaxFileSize { get; set; }

        [InCondensed]
        [DataMember(Name = "maxLibrarySize")]
        public long MaxLibrarySize { get; set; }


        public AppContentQuota()
        {
            ID = new Guid();
            CreatedDate = DateTimeUtilities.SQLMinValue;
            ModifiedDate = DateTimeUtilities.SQLMinValue;
            ModifiedByUserName = "";
            CustomProperties = new List<CustomPropertyValue>();

            MaxFileSize  = -1;
            MaxLibrarySize = -1;
        }

        #region - Equatable and overrides -

        /// <summary>
        /// CustomProperties is left out, so quotas that differ only in custom properties are equal
        /// when the base comparison also holds.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as AppContentQuota;
            return other != null &&
                   (base.Equals(other) && MaxFileSize.Equals(other.MaxFileSize) && MaxLibrarySize.Equals(other.MaxLibrarySize));
        }

        public override int GetHashCode()
        {
            // Int64.GetHashCode XORs the low and high 32 bits, so the default -1 hashes to -1 ^ -1
            // = 0. Both default limits therefore add nothing to base.GetHashCode().
            return base.GetHashCode() ^
                MaxFileSize.GetHashCode() * 397 ^ MaxLibrarySize.GetHashCode() * 397;
        }

        #endregion

    }
}
