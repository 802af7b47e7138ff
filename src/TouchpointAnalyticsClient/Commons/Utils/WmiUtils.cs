/*
 * Reads one property value from WMI and converts it to the caller's type T with
 * Convert.ChangeType. GetSingleWmiValue reads from the first instance of a whole class.
 * GetBIOSSetting queries a class for the instance whose Name matches a filter. Both methods report
 * errors the same way: a failed conversion names the property, and every other failure, including
 * no match, names the path.
 */
using System;
using System.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class WmiUtils
    {
        /// <summary>
        /// Reads the property from the first instance only. Any failure, including no instances,
        /// ends in an ArgumentException; a property that can't be read keeps its own message.
        /// </summary>
        public static T GetSingleWmiValue<T>(string managementClassPath, string property)
        {
            ManagementClass managementClass = new ManagementClass(managementClassPath);
            try
            {
                ManagementObjectCollection managementClassInstances = managementClass.GetInstances();
                // With zero instances this block is skipped, and control falls to the
                // path-not-found throw below.
                if (managementClassInstances.Count != 0)
                {
                    foreach (ManagementObject obj in managementClassInstances)
                    {
                        try
                        {
                            return (T)Convert.ChangeType(obj[property], typeof(T));
                        }
                        catch (Exception)
                        {
                            throw new ArgumentException(string.Format("Property '{0}' not found in path '{1}'!", property, managementClassPath));
                        }
                    }
                }
            }
            catch (Exception ex) when (!(ex is ArgumentException))
            {
            }
            throw new ArgumentException(string.Format("Management path '{0}' not found!", managementClassPath));
        }

        public static T GetBIOSSetting<T>(string managementClassPath, string nameFilter, string property)
        {
            try
            {
                // A path like "root\\cimv2:SomeClass" splits into scope and class; without a
                // colon, indexing [1] throws and ends as path-not-found.
                string[] classSplit = managementClassPath.Split(':');
                // Backslashes are doubled before quotes are escaped, so a'b becomes a\'b and the
                // added backslash is not doubled again; a null filter matches an empty name.
                string escapedName = (nameFilter ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                string query = "SELECT * FROM " + classSplit[1] + " WHERE Name='" + escapedName + "'";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(classSplit[0], query);
                ManagementObjectCollection managementClassInstances = searcher.Get();

                // Only the first match is read; no match falls through to the final throw.
                foreach (ManagementObject obj in managementClassInstances)
                {
                    try
                    {
                        return (T)Convert.ChangeType(obj[property], typeof(T));
                    }
                    catch (Exception)
                    {
                        throw new ArgumentException(string.Format("Property '{0}' not found in path '{1}'!", property, managementClassPath));
                    }
                }
            }
            catch (Exception ex) when (!(ex is ArgumentException))
            {
            }
            throw new ArgumentException(string.Format("Management path '{0}' not found!", managementClassPath));
        }
    }
}
