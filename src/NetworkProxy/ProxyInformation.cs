/*
 * Groups a policy value, endpoint strings and a type string, assignable only from within this
 * assembly.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace IXVEVO.NetworkProxy
{
    [ComVisible(true)]
    public class ProxyInformation
    {
        public PolicyEnum MethodType { get; internal set; }

        public List<string> ProxyEndpoints { get; internal set; }

        public string ProxyType { get; internal set; }
    }
}
