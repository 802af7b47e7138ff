/*
 * Maps a JWT payload's claims into properties with Newtonsoft.Json, nesting JwtConfigInfo under
 * config. ToString writes compact JSON, while equality and hashing look only at ServiceName,
 * element by element and in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace IXVEVO.SmartHealthLib
{
    /// <summary>
    /// Contain the structure from JWT token.
    /// </summary>
    public sealed class JwtTokenPayload
    {
        /// <summary>
        /// Excluded from JSON, so deserializing never sets it, and it stays false unless code
        /// assigns it.
        /// </summary>
        [JsonIgnore]
        public bool HasVaildPayload { get; set; }
        
        [JsonProperty(PropertyName = "tenant")]
        public string TenantId { get; set; }

        /// <summary>
        /// Empty by default.
        /// </summary>
        [JsonProperty(PropertyName = "serviceName")]
        public IEnumerable<string> ServiceName { get; set; } = new string[] { };

        [JsonProperty(PropertyName = "config")]
        public JwtConfigInfo Config { get; set; }

        /// <summary>
        /// Kept as raw numbers with no conversion. JWT defines exp and iat as seconds since the
        /// Unix epoch.
        /// </summary>
        [JsonProperty(PropertyName = "exp")]
        public long ExpireTimeSpan { get; set; }

        [JsonProperty(PropertyName = "iat")]
        public long Iat { get; set; }

        [JsonProperty(PropertyName = "iss")]
        public string Iss { get; set; }

        [JsonProperty(PropertyName = "sub")]
        public string Sub { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public JwtTokenPayload()
        {
        }

        public override string ToString()
        {
            try
            {
                if (null == this)
                    return "No Data.";
                var jsonSetting = new JsonSerializerSettings
                {
                    Formatting = Formatting.None
                };
                return JsonConvert.SerializeObject(this, jsonSetting);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Compares <see cref="ServiceName"/>.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != GetType())
                return false;
            // Because the argument is cast to JwtTokenPayload, overload resolution picks the
            // private typed Equals below.
            return Equals((JwtTokenPayload)obj);
        }

        /// <summary>
        /// Hashes <see cref="ServiceName"/>, so payloads that are equal hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            // For example, ["a","b"] hashes as (17*31 + h(a))*31 + h(b), so order matters, as it
            // does for SequenceEqual.
            return ServiceName?.Aggregate(17, (hash, name) => hash * 31 + (name?.GetHashCode() ?? 0)) ?? 0;
        }

        /// <summary>
        /// Compares <see cref="ServiceName"/>.
        /// </summary>
        /// <param name="obj"><see cref="JwtTokenPayload"/></param>
        /// <returns>Comapre result.</returns>
        private bool Equals(JwtTokenPayload obj)
        {
            // SequenceEqual throws ArgumentNullException if either ServiceName is null. With the
            // default empty array, two payloads without service names are equal.
            return ServiceName.SequenceEqual(obj.ServiceName);
        }
    }
}
