/*
 * Checks three claims of a bot JWT in order: expiry with a clock-skew tolerance, a fixed issuer,
 * and an audience that must match the application id held in the shared IBotUtils. The audience of
 * the first token to reach that check fixes the id, and later tokens must carry the same audience.
 * Evaluation stops at the first failed check, and most failures write an audit warning.
 */
using System;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Reflection;
using Proxy.Core.Connection;
using Proxy.Util;
using Garvovex.Sense.Logging;

namespace Proxy.BotChannel
{
    public class BotJwtValidator : IBotJwtValidator
    {
        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;

        private readonly IQSLog _auditLog;
        private readonly IJwtUtils _jwtUtils;
        private readonly IBotUtils _botUtils;

        public BotJwtValidator(IQSLogManager logManager, IJwtUtils jwtUtils, IBotUtils botUtils)
        {
            if (logManager == null)
            {
                throw new ArgumentNullException("logManager");
            }

            _auditLog = logManager.GetLogger(Facility.QPSAudit, _declaringType);
            _jwtUtils = jwtUtils;
            _botUtils = botUtils;
        }

        public bool ValidateClaims(IConnectionData connectionData, JwtSecurityToken jwtToken)
        {
            // Because && short-circuits, the audience check, which may record AppId, runs only for
            // tokens that are unexpired and come from the expected issuer.
            return ValidateExpClaim(connectionData, jwtToken.Payload) &&
                ValidateIssClaim(connectionData, jwtToken.Payload) &&
                ValidateAudClaim(connectionData, jwtToken.Payload);
        }

        private bool ValidateExpClaim(IConnectionData connectionData, JwtPayload payload)
        {
            long expValue;
            object exp;
            if (payload.ContainsKey("exp"))
            {
                exp = payload["exp"];
            }
            else
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT does not contain exp claim");
                return false;
            }

            try
            {
                // Convert accepts both numeric values and numeric strings. Text that is not a
                // number, or that overflows a long, is rejected as invalid.
                expValue = Convert.ToInt64(exp, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT contains exp claim with invalid value: {0}", exp);
                return false;
            }
            if (expValue < 0)
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT contains exp claim with negative value: {0}", exp);
                return false;
            }

            var now = DateTime.UtcNow;
            DateTime expiryTime;
            try
            {
                // If FromUnixTime raises ArgumentOutOfRangeException for a value it cannot
                // represent, the token is treated as invalid.
                expiryTime = _jwtUtils.FromUnixTime(expValue);
            }
            catch (ArgumentOutOfRangeException)
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT contains exp claim with invalid value: {0}", exp);
                return false;
            }

            // The token is rejected once the current time minus the skew reaches the expiry. With
            // a 300 s skew and an expiry of 12:00:00, a check at 12:04:59 passes and one at
            // 12:05:00 fails.
            if (now.Subtract(_jwtUtils.MaxClockSkew).CompareTo(expiryTime) >= 0)
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT expired at: {0}, max clock skew: {1}s",
                    FormatDateTime(expiryTime), _jwtUtils.MaxClockSkew.TotalSeconds);
                return false;
            }

            return true;
        }

        private bool ValidateIssClaim(IConnectionData connectionData, JwtPayload payload)
        {
            string issuer;
            if (payload.ContainsKey("iss"))
            {
                issuer = payload["iss"].ToString();
            }
            else
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT does not contain iss claim");
                return false;
            }
            // The issuer must match exactly and case-sensitively; any other issuer returns false
            // without a log entry.
            if (!string.IsNullOrEmpty(issuer) && issuer == "https://api.botframework.com")
            {
                return true;
            }
            return false;
        }

        private bool ValidateAudClaim(IConnectionData connectionData, JwtPayload payload)
        {
            string audience;
            if (payload.ContainsKey("aud"))
            {
                audience = payload["aud"].ToString();
            }
            else
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "JWT does not contain aud claim");
                return false;
            }
            
            // The first audience seen becomes AppId. If the first token's aud is "A", a later
            // token with "B" is rejected and one with "A" passes.
            if (!_botUtils.IsAppIdSet)
            {
                _botUtils.AppId = audience;
                _botUtils.IsAppIdSet = true;
            }
            else if (string.IsNullOrEmpty(_botUtils.AppId) || (!string.IsNullOrEmpty(_botUtils.AppId) && _botUtils.AppId != audience))
            {
                _auditLog.WarnFormat(new AuditLogData(connectionData), "AppId does not match with aud or is empty");
                return false;
            }
            return true;
        }

        private static string FormatDateTime(DateTime dt)
        {
            // The K specifier appends the offset, which for a UTC value is Z.
            return dt.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture);
        }
    }
}
