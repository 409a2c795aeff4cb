/*
 * Finds processes by name, optionally narrowed to those whose executable path starts with a given
 * prefix. It then reports whether any are running, asks them to close, kills them after a timeout,
 * or posts window messages to their main windows. Every process-facing method enumerates
 * Process.GetProcessesByName and filters through ProcessMatch, so the prefix rule is the same
 * everywhere. Results are ResultCode values that become the program's exit code. The
 * notification-area refresh walks the shell's window hierarchy and sweeps simulated mouse moves
 * over the toolbar it finds.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ProjectBase.Utils
{
    /// <summary>
    /// Values become process exit codes; RESULT_OK and RESULT_NO share 0, so a "not running" answer
    /// and a plain success look the same to the caller.
    /// </summary>
    public enum ResultCode
    {
        RESULT_OK = 0,
        RESULT_NO = 0,
        RESULT_YES = 1,
        RESULT_TIMEOUT = 2,
        RESULT_UNKNOWN_ACTION = 3,
        RESULT_ERROR = 4,
    }

    public static class TaskUtils
    {
        [DllImport("User32.dll", SetLastError = true)]
        public static extern bool PostMessage(IntPtr hWnd, uint msg, int wParam, int lParam);

        /// <summary>
        /// Field order matches the Win32 RECT layout the marshaler fills; for GetClientRect left
        /// and top are 0, so right and bottom are the client width and height.
        /// </summary>
        public struct RECT
        {
            public Int32 left;
            public Int32 top;
            public Int32 right;
            public Int32 bottom;
        }

        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll")]
        public static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, int wParam, int lParam);

        public const Int32 WM_QUIT = 0x0012;
        public const Int32 WM_COMMAND = 0x0111;
        public const Int32 WM_CLOSE = 0x10;
        public const Int32 WM_USER = 0x0400;
        /// <summary>
        /// Used as a WM_COMMAND identifier (0x0401) carried in wParam, not as a message of its own,
        /// so the receiving window must recognise that id.
        /// </summary>
        public const Int32 WM_CUSTOM_CLOSE = WM_USER + 1;
        public const Int32 WM_SHOWWINDOW = 0x0018;

        /// <summary>
        /// An empty prefix matches any process with the name. Otherwise the full executable path
        /// must start with the prefix, compared case-insensitively. Processes that have already
        /// exited, or whose executable can't be read, are excluded.
        /// </summary>
        public static bool ProcessMatch(Process pr, String fileNameMustStartsWith)
        {
            try
            {
                // The prefix test is a raw string prefix, so "c:\app" also accepts "c:\apps\x.exe"
                // unless the caller ends the prefix with a separator.
                return (String.IsNullOrEmpty(fileNameMustStartsWith) || pr.MainModule.FileName.ToLower().StartsWith(fileNameMustStartsWith.ToLower())) && !pr.HasExited;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static ResultCode IsProcessRunning(String processName, String fileNameMustStartsWith)
        {
            // Returns on the first match, so 1 (RESULT_YES) means at least one instance matched
            // and 0 means none did.
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                if (ProcessMatch(process, fileNameMustStartsWith))
                {
                    return ResultCode.RESULT_YES;
                }
            }

            return ResultCode.RESULT_OK;
        }

        public static ResultCode Taskkill(String processName, Int32 timeOut, Boolean killIfTimeOut, String fileNameMustStartsWith)
        {
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                if (ProcessMatch(process, fileNameMustStartsWith))
                {
                    // CloseMainWindow only asks the main window to close; the process decides
                    // whether to exit, and the timed wait below observes that.
                    process.CloseMainWindow();

                    Console.WriteLine("Waiting for " + processName + " to exit...");

                    // The timeout applies per process, and without killIfTimeOut the method
                    // returns at the first process still alive, leaving any later matches
                    // unvisited.
                    if (!process.WaitForExit(timeOut))
                    {
                        if (killIfTimeOut)
                        {
                            process.Kill();
                        } else {
                            return ResultCode.RESULT_TIMEOUT;
                        }
                    }
                }
            }

            return ResultCode.RESULT_OK;
        }

        public static ResultCode TryQuit(String processName, String fileNameMustStartsWith)
        {
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                if (ProcessMatch(process, fileNameMustStartsWith))
                {
                    // PostMessage queues the message and returns at once without waiting for the
                    // target, and its result is not checked, so this reports RESULT_OK whatever
                    // happens.
                    TaskUtils.PostMessage(process.MainWindowHandle, TaskUtils.WM_QUIT, 1, 0);
                }
            }

            return ResultCode.RESULT_OK;
        }

        public static ResultCode TryCustomClose(String processName, String fileNameMustStartsWith)
        {
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                if (ProcessMatch(process, fileNameMustStartsWith))
                {
                    // wParam carries the custom command id; as in TryQuit, this returns before the
                    // message is handled.
                    TaskUtils.PostMessage(process.MainWindowHandle, TaskUtils.WM_COMMAND, TaskUtils.WM_CUSTOM_CLOSE, 0);
                }
            }

            return ResultCode.RESULT_OK;
        }

        public static ResultCode TryClose(String processName, String fileNameMustStartsWith)
        {
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                if (ProcessMatch(process, fileNameMustStartsWith))
                {
                    TaskUtils.PostMessage(process.MainWindowHandle, TaskUtils.WM_CLOSE, 0, 0);
                }
            }

            return ResultCode.RESULT_OK;
        }

        public static ResultCode RefreshTaskbarNotificationArea()
        {
            // Descends Shell_TrayWnd, TrayNotifyWnd and SysPager to the ToolbarWindow32 titled
            // "Notification Area".
            var windowHandle = FindWindow("Shell_TrayWnd", null);
            var notifyHandle = FindWindowEx(windowHandle, IntPtr.Zero, "TrayNotifyWnd", null);
            var sysPagerHandle = FindWindowEx(notifyHandle, IntPtr.Zero, "SysPager", null);
            var notificationAreaHandle = FindWindowEx(sysPagerHandle, IntPtr.Zero, "ToolbarWindow32", "Notification Area");
            // When that title is absent, the toolbar is looked up under "User Promoted
            // Notification Area" and the overflow toolbar in NotifyIconOverflowWindow is swept as
            // well; RESULT_ERROR comes back only if both titles fail.
            if (notificationAreaHandle == IntPtr.Zero)
            {
                notificationAreaHandle = FindWindowEx(sysPagerHandle, IntPtr.Zero, "ToolbarWindow32","User Promoted Notification Area");
                var notificationWindow = FindWindow("NotifyIconOverflowWindow", null);
                var overflowHandle = FindWindowEx(notificationWindow, IntPtr.Zero, "ToolbarWindow32", "Overflow Notification Area");
                RefreshTaskbarNotificationArea(overflowHandle);
            }
            if (notificationAreaHandle == IntPtr.Zero)
            {
                return ResultCode.RESULT_ERROR;
            }
            RefreshTaskbarNotificationArea(notificationAreaHandle);
            return ResultCode.RESULT_OK;
        }

        private static void RefreshTaskbarNotificationArea(IntPtr windowHandle)
        {
            // Sends WM_MOUSEMOVE (0x0200) synchronously at each point of a 5-pixel grid over the
            // client area; lParam packs y in the high word and x in the low word, e.g. x=10, y=5
            // gives (5 << 16) + 10 = 327690.
            RECT rect;
            GetClientRect(windowHandle, out rect);
            for (var x = 0; x < rect.right; x += 5)
                for (var y = 0; y < rect.bottom; y += 5)
                    SendMessage(windowHandle, 0x0200, 0, (y << 16) + x);
        }
    }
}
