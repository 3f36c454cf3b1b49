/*
 * Asks the Windows Restart Manager which processes hold the given files open. It opens a session,
 * registers the paths, then calls RmGetList twice: once with no buffer to learn how many entries
 * exist, and again with an array of that size. The session is ended in a finally block, and any
 * failure or exception yields an empty list.
 */
using System.Runtime.InteropServices;

namespace SyncAnyFolder.Services;

/// <summary>
/// Which programs hold files open – asked of the Windows Restart Manager (rstrtmgr.dll).
/// </summary>
public static class RestartManagerHelper
{
    /// <summary>
    /// The first, bufferless RmGetList call returns this when at least one process holds a file;
    /// when none does it returns 0, and the method returns the empty list.
    /// </summary>
    private const int ERROR_MORE_DATA = 234;
    private const int CCH_RM_SESSION_KEY = 32;
    private const int CCH_RM_MAX_APP_NAME = 255;
    private const int CCH_RM_MAX_SVC_NAME = 63;

    [StructLayout(LayoutKind.Sequential)]
    private struct RM_UNIQUE_PROCESS
    {
        public int dwProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;
        /// <summary>
        /// SizeConst adds one slot for the terminating null, so 255 + 1 = 256 UTF-16 characters are
        /// marshalled inline.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)] public string strAppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)] public string strServiceShortName;
        public int ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;
        [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, char[] strSessionKey);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint dwSessionHandle, uint nFiles, string[] rgsFilenames,
        uint nApplications, RM_UNIQUE_PROCESS[]? rgApplications, uint nServices, string[]? rgsServiceNames);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
        [In, Out] RM_PROCESS_INFO[]? rgAffectedApps, out uint lpdwRebootReasons);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint dwSessionHandle);

    /// <summary>One line per program holding any of <paramref name="files"/>: "name (PID n)". Empty where the Restart Manager can't answer.</summary>
    public static List<string> GetLockingProcesses(IEnumerable<string> files)
    {
        var result = new List<string>();
        var paths = files.ToArray();
        if (paths.Length == 0) return result;
        try
        {
            // A nonzero return means no session was opened, so there is nothing to end; the key
            // buffer is 32 + 1 characters for the terminator.
            if (RmStartSession(out uint session, 0, new char[CCH_RM_SESSION_KEY + 1]) != 0) return result;
            try
            {
                if (RmRegisterResources(session, (uint)paths.Length, paths, 0, null, 0, null) != 0) return result;
                uint count = 0;
                int rc = RmGetList(session, out uint needed, ref count, null, out _);
                if (rc != ERROR_MORE_DATA) return result;
                var infos = new RM_PROCESS_INFO[needed];
                count = needed;
                // If more processes appeared since the first call, this returns nonzero and the
                // method gives up with an empty list.
                if (RmGetList(session, out _, ref count, infos, out _) != 0) return result;
                // count is rewritten by the second call and may be smaller than needed.
                for (int i = 0; i < count; i++)
                    result.Add($"{infos[i].strAppName} (PID {infos[i].Process.dwProcessId})");
            }
            finally
            {
                // Runs on every early return inside the try as well.
                RmEndSession(session);
            }
        }
        catch { /* no Restart Manager: the rename probe still catches locks */ }
        return result.Distinct().ToList();
    }
}
