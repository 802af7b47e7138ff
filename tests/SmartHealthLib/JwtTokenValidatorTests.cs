/*
 * Builds unsigned tokens and checks that JwtTokenValidator accepts one whose exp is in the future
 * and fills the payload's service names. It rejects an expired token while still returning its
 * payload, and returns no payload for text that is not a token.
 */
using System;
using System.Text;
using IXVEVO.SmartHealthLib;
using Xunit;

namespace zalleria.Tests.SmartHealthLib
{
    public class JwtTokenValidatorTests
    {
        /// <summary>
        /// An unsigned token with the payload given, base64url-encoded as in a JWT.
        /// </summary>
        public static string Token(string payloadJson)
        {
            // Base64url encoding: padding is stripped and + and / become - and _. The signature
            // segment is left empty.
            string Encode(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return Encode("{\"alg\":\"none\"}") + "." + Encode(payloadJson) + ".";
        }

        [Fact]
        public void TokenIsValidUntilItExpires()
        {
            var future = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
            var past = DateTimeOffset.UtcNow.AddSeconds(-1).ToUnixTimeSeconds();

            Assert.True(new JwtTokenValidator(Token($"{{\"serviceName\":[\"ProtectTrace\"],\"exp\":{future}}}")).ValidateToken(out var payload));
            Assert.Equal(new[] { "ProtectTrace" }, payload.ServiceName);
            Assert.True(payload.HasVaildPayload);

            // An exp just one second in the past already fails.
            Assert.False(new JwtTokenValidator(Token($"{{\"exp\":{past}}}")).ValidateToken(out payload));
            Assert.False(payload.HasVaildPayload);
            Assert.False(new JwtTokenValidator("not a token").ValidateToken(out payload));
            Assert.Null(payload);
        }
    }
}
