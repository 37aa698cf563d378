/*
 * Issues short-lived RS256 bearer headers for a user and proxy session, and reads the user back
 * from a subject claim of the same layout. GenerateAuthHeaderWithJwt writes the layout that
 * SubjectPattern parses, so changing one means changing the other. FromUnixTime reverses the
 * epoch-second conversion used for iat and exp.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Jose;
using ModuleBase;
using Garvovex.Sense.Common.Ioc.Attributes;
using Garvovex.Sense.Communication.Security;

namespace Proxy.Util
{
    /// <summary>
    /// JWTs the proxy issues are signed (RS256) with the service certificate; their subject reads
    /// "UserDirectory=DIR; UserId=ID".
    /// </summary>
    [IoCSingleton]
    public class JwtUtils : IJwtUtils
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Example: "UserDirectory=D1; UserId=u1" gives ud "D1" and id "u1"; the directory stops at
        /// the first ';' and the id takes the rest of the string.
        /// </summary>
        private static readonly Regex SubjectPattern = new Regex(@"^\s*UserDirectory=(?<ud>[^;]*);\s*UserId=(?<id>.*)$", RegexOptions.IgnoreCase);
        private readonly ICertSetup _certSetup;

        public JwtUtils(ICertSetup certSetup)
        {
            _certSetup = certSetup;
        }

        public TimeSpan MaxClockSkew => TimeSpan.FromMinutes(5);

        public string GenerateAuthHeaderWithJwt(string userDirectory, string userId, string proxySessionId)
        {
            var now = DateTime.UtcNow;
            var payload = new Dictionary<string, object>
            {
                ["sub"] = $"UserDirectory={userDirectory}; UserId={userId}",
                ["proxySessionId"] = proxySessionId,
                ["iat"] = (long)(now - UnixEpoch).TotalSeconds,
                ["exp"] = (long)(now.AddMinutes(5) - UnixEpoch).TotalSeconds
            };
            var key = _certSetup.ServiceContainer.Certificate.MicrosoftCertificate.GetRSAPrivateKey();
            return "Bearer " + JWT.Encode(payload, key, JwsAlgorithm.RS256);
        }

        public BaseUser GetUser(string subClaim)
        {
            var match = SubjectPattern.Match(subClaim ?? string.Empty);
            // Input that does not match gives null, and so does null or empty input.
            return match.Success ? new BaseUser { UserDirectory = match.Groups["ud"].Value.Trim(), UserId = match.Groups["id"].Value.Trim() } : null;
        }

        public DateTime FromUnixTime(long unixTime)
        {
            return UnixEpoch.AddSeconds(unixTime);
        }
    }
}
