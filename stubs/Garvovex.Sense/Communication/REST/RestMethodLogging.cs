// Stand-in for the maker's shared framework: marks a REST method whose calls are written to the audit activity log
// under a use case.
using System;
using Garvovex.Sense.Common;
using Garvovex.Sense.Common.Logging;

namespace Garvovex.Sense.Common.Communication.REST.Server
{
    [AttributeUsage(AttributeTargets.Method)]
    public class RESTMethodLoggingAttribute : Attribute
    {
        public bool AuditActivityLog { get; set; }
        public bool AuditSecurityLog { get; set; }
        public bool AuditServiceLog { get; set; }
        public UseCase UseCase { get; set; }
        public GarvovexService Service { get; set; }
    }
}
