/*
 * Declares the command-line options parsed by the CommandLine library, with enums for the action
 * to run and the managed state.
 */
using CommandLine;
using CommandLine.Text;
using System;
using System.Collections.Generic;
using IXVEVO.SmartHealth.Consent;

namespace zalleria.Utils
{
    public class Options
    {
        /// <summary>
        /// Values are parsed by name into ConsentFlagEnum, and several may be given.
        /// </summary>
        [Option( 'c', "consent", Required = false, HelpText = "Accepted values = 'AllowSupport', 'AllowProductEnhancement', 'AllowMarketing' ")]
        public IEnumerable<ConsentFlagEnum> Consent { get; set; }

        /// <summary>
        /// Without -a, Action is Start.
        /// </summary>
        [Option('a', "action", Default = ActionFlagEnum.Start, Required = false, HelpText = "Accepted values = 'Install', 'Uninstall'")]
        public ActionFlagEnum Action { get; set; }

        [Flags]
        public enum ActionFlagEnum
        {
            Install = 0,
            Uninstall = 1,
            Start = 2,
            WaitForOOBE = 3
        }

        [Option('s', "surerun", Required = false, Default = false)]
        public bool SureRunFlag { get; set; }

        /// <summary>
        /// Without -m, ManagedState stays NotSet, so it differs from an explicit NotManaged.
        /// </summary>
        [Option('m', "managed", Default = ManagedEnum.NotSet, Required = false)]
        public ManagedEnum ManagedState { get; set; }

        [Flags]
        public enum ManagedEnum
        {
            NotSet = 0,
            IsManaged = 1,
            NotManaged = 2
        }

    }
}
