namespace IXVEVO.SmartHealthLib.SetupState
{
    /// <summary>
    /// Whether Windows setup (imaging or OOBE) is still running.
    /// </summary>
    public abstract class WindowsSetupStateCheck
    {
        public enum WindowsSetupState
        {
            UNKNOWN,
            IMAGING,
            OOBE,
            DONE
        }

        public WindowsSetupState SetupState { get; protected set; } = WindowsSetupState.UNKNOWN;

        public abstract void UpdateCurrentWindowsSetupState();
    }
}
