/*
 * Declares a class with only a public parameterless constructor and no fields or methods.
 */
using IXVEVO.SmartHealth.Bios;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System.Security.Cryptography;

namespace IXVEVO.SmartHealthLib
{
    public class KeySecurity
    {
        public KeySecurity()
        {
        }
    }
}
