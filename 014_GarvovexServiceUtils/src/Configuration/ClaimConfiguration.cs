/*
 * Claim type paired with an untyped value, shown in the debugger as "Type : Value".
 */
using System.Diagnostics;

namespace Garvovex.ServiceUtils.Configuration
{
    [DebuggerDisplay("{Type} : {Value}")]
    public class ClaimConfiguration
    {
        public string Type { get; set; }
        public object Value { get; set; }
    }
}
