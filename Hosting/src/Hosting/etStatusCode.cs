namespace Hosting
{
    /// <summary>
    /// What a patch thread reports to the window. The *_COMPLETED codes carry the thread's result
    /// ("", "repair", "error", "restart_start", "reboot_now", "reboot_later", "available",
    /// "downloaded"); the PROGRESS_* set and update codes carry a number.
    /// </summary>
    public enum etStatusCode
    {
        STATUS_UPDATE,
        STATUS_PATCHER_UPDATE_COMPLETED,
        STATUS_CLIENT_UPDATE_COMPLETED,
        STATUS_BACKGROUND_UPDATE_COMPLETED,
        ETA_SHOW,
        ETA_START,
        ETA_STOP,
        PROGRESS_RESET,
        PROGRESS_SHOW,
        PROGRESS_HIDE,
        PROGRESS_CURRENT_MAX,
        PROGRESS_CURRENT_UPDATE,
        PROGRESS_OVERALL_MAX,
        PROGRESS_OVERALL_UPDATE
    }

    public delegate void InterfaceDelegate(etStatusCode eCode, string sMessage);

    /// <summary>
    /// Thrown inside a patch thread to end it when the launcher closes.
    /// </summary>
    public class ApplicationExitException : System.Exception
    {
        public ApplicationExitException(string sMessage) : base(sMessage)
        {
        }
    }
}
