/*
 * Enumerations for launcher events and launcher progress stages. The progress stages are pinned to
 * 0 through 4, so their numbers stay fixed even if the members are reordered.
 */
using System.Runtime.InteropServices;

namespace Hosting
{
    [ComVisible(false)]
    public enum etCommuncationCode
    {
        // CASES
        LAUNCHERSTART,
        LAUNCHERERROR,
        LAUNCHEREXITPATCHING,
        LAUNCHEREXIT,
        LAUNCHERCOMPLETE,
        GAMESTART
    };

    [ComVisible(false)]
    public enum etLauncherProgressionState
    {
        STARTED = 0,
        PATCHING = 1,
        PATCHINGCOMPLETE = 2,
        PATCHERROR = 3,
        LAUCHINGGAME = 4
    };
}
