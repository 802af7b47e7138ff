/*
 * Reads a named environment variable from machine scope, not process or user scope.
 */
using System;
using System.Management;

namespace IXVEVO.SmartHealth
{
    public class EnvironmentInfo
    {
        public static string GetEnvironmentVarByName(string varName)
        {
            return Environment.GetEnvironmentVariable(varName, EnvironmentVariableTarget.Machine);
        }
    }
}
