using Garvovex.Sense.ExtendedFramework;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Proxy.Domain.Model
{
    /// <summary>
    /// Access type result.
    /// </summary>
    [DataContract]
    public class AccessTypeResult
    {
        /// <summary>
        /// True if the access to app is granted.
        /// </summary>
        [DataMember(Name = "accessGranted", IsRequired = true)]
        public bool AccessGranted { get; set; }

        /// <summary>
        /// Access type for app.
        /// </summary>
        [DataMember(Name = "accessType", IsRequired = true)]
        public AccessTypeEnum AccessType { get; set; }

        /// <summary>
        /// Result from evaluation of access type.
        /// </summary>
        [DataMember(Name = "accessTypeResultCode", IsRequired = true)]
        public AccessTypeResultCodeEnum AccessTypeResultCode { get; set; }

        /// <summary>
        /// If the access type is Stream, then the duration is reported in a format as 01:02:03, equal to 1 hour 2 minutes and 3 seconds (hh:mm::ss)
        /// </summary>

        [DataMember(Name = "duration", IsRequired = true)]
        public String Duration { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public AccessTypeResult()
        {
            // A fresh result reports no access type with code Ok. AccessGranted stays false, so a
            // caller that fills in nothing still denies access.
            AccessType = AccessTypeEnum.None;
            AccessTypeResultCode = AccessTypeResultCodeEnum.Ok;
            // Duration is empty unless filled in. The "01:02:03" form described above means 1
            // hour, 2 minutes and 3 seconds, which is 3723 seconds in total.
            Duration = "";
        }
    }
}
