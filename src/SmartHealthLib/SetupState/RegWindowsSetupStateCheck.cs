using IXVEVO.SmartHealthLib.Utils;
using Microsoft.Win32;

namespace IXVEVO.SmartHealthLib.SetupState
{
    /// <summary>
    /// Reads ImageState under HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State:
    /// IMAGE_STATE_COMPLETE is DONE, a reseal to OOBE is OOBE, any other state is IMAGING, and a
    /// missing value is UNKNOWN.
    /// </summary>
    public class RegWindowsSetupStateCheck : WindowsSetupStateCheck
    {
        public const string SetupStateRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State";

        public override void UpdateCurrentWindowsSetupState()
        {
            var imageState = RegistryUtils.ReadValue(Registry.LocalMachine, SetupStateRegistryPath, "ImageState");
            if (imageState == null)
            {
                SetupState = WindowsSetupState.UNKNOWN;
            }
            else if (imageState == "IMAGE_STATE_COMPLETE")
            {
                SetupState = WindowsSetupState.DONE;
            }
            else
            {
                SetupState = imageState.Contains("OOBE") ? WindowsSetupState.OOBE : WindowsSetupState.IMAGING;
            }
        }
    }
}
