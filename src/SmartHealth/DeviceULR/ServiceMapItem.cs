namespace IXVEVO.SmartHealth.DeviceULR
{
    using System;
    using Newtonsoft.Json;

    /// <summary>
    /// class that represent a manifest
    /// </summary>
    public class ServiceMapItem
    {
        #region Public Properties
        /// <summary>
        /// Name of the service
        /// </summary>
        [JsonProperty("service_name")]
        public string ServiceName { get; set; }

        /// <summary>
        /// Jwt token 
        /// </summary>
        [JsonProperty("service_jwt_token")]
        public string Jwt { get; set; }

        /// <summary>
        /// The server public key
        /// </summary>
        [JsonProperty("server_public_key")]
        public string ServerPublicKey { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Overrides the base class method
        /// </summary>
        /// <param name="obj">object to compare</param>
        /// <returns>true - if the service names match; false - otherwise</returns>
        public override bool Equals(object obj)
        {
            // The exact runtime type must match, so a subclass instance never equals a base
            // instance even with the same name.
            if ((obj == null) || !GetType().Equals(obj.GetType()))
            {
                return false;
            }

            ServiceMapItem sm = (ServiceMapItem)obj;
            // Equality rests on ServiceName alone; GetHashCode is not overridden, so hashed
            // collections do not honour this equality.
            return ServiceName == sm.ServiceName;
        }

        #endregion
    }
}
