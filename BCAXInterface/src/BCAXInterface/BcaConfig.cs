namespace BCAXInterface
{
    public class BcaConfig
    {
        /// <summary>
        /// Forwards straight to the native engine's deinitialisation.
        /// </summary>
        public static void BcaDeinit()
        {
            unsafe { BcaEngine.BcaDeinit_unsafe(); }
        }

        /// <summary>
        /// Notifies BCAX of a power management event.
        /// </summary>
        /// <param name="dwEventType">PowerManagementEvent as defined in wtypes.h</param>
        /// <returns>This function returns a Win32 style error code.</returns>
        public static uint BcaOnPowerEvent(uint dwEventType)
        {
            // The second native argument is always passed as null from here.
            unsafe { return BcaEngine.BcaOnPowerEvent_unsafe(dwEventType, null); }
        }
    }
}
