/*
 * Holds the config section of a JWT payload, mapped from JSON by Newtonsoft.Json: allowed domains,
 * region, region URL and a user-information string. ToString renders it as compact JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IXVEVO.SmartHealthLib
{
    /// <summary>
    /// The structure to contain configured allowed domain list from Token jwt.
    /// </summary>
    public sealed class JwtConfigInfo{

        [JsonProperty(PropertyName = "allowed_domainlist")]
        public IEnumerable<string> AllowedDomains { get; set; }

        [JsonProperty(PropertyName = "region")]
        public string Region { get; set; }

        [JsonProperty(PropertyName = "regionURL")]
        public string RegionURL { get; set; }

        [JsonProperty(PropertyName = "userPersonalInformation")]
        public string UserPersonalInformation { get; set; }

        #region "Constructor"
        /// <summary>
        /// Constructor.
        /// </summary>
        public JwtConfigInfo()
        {
        }
        #endregion

        #region "Public Function"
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
                // Null members are written as JSON null because no NullValueHandling is set. A
                // serialization error returns the exception message instead of JSON.
                return JsonConvert.SerializeObject(this, jsonSetting);
            }
            catch (System.Exception e)
            {
                return e.Message;
            }
        }
        #endregion
    }
 }
