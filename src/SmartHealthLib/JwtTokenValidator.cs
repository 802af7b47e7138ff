using System;
using System.Reflection;
using System.Text;
using log4net;
using Newtonsoft.Json;

namespace IXVEVO.SmartHealthLib
{
    /// <summary>
    /// Reads a service token's payload. The token is valid while its exp claim is in the future.
    /// </summary>
    public class JwtTokenValidator
    {
        private static readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string _jwt;

        public JwtTokenValidator(string jwt)
        {
            _jwt = jwt;
        }

        /// <summary>
        /// Decodes the payload, the token's second base64url part. A token that cannot be read
        /// gives false and a null payload.
        /// </summary>
        public bool ValidateToken(out JwtTokenPayload payload)
        {
            payload = null;
            try
            {
                var encoded = _jwt.Split('.')[1].Replace('-', '+').Replace('_', '/');
                encoded = encoded.PadRight(encoded.Length + (4 - encoded.Length % 4) % 4, '=');
                payload = JsonConvert.DeserializeObject<JwtTokenPayload>(Encoding.UTF8.GetString(Convert.FromBase64String(encoded)));
                payload.HasVaildPayload = payload.ExpireTimeSpan > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (!payload.HasVaildPayload)
                {
                    LOG.Info("Token expired at " + DateTimeOffset.FromUnixTimeSeconds(payload.ExpireTimeSpan));
                }
                return payload.HasVaildPayload;
            }
            catch (Exception ex)
            {
                LOG.Error("Could not read token: " + ex.Message);
                return false;
            }
        }
    }
}
