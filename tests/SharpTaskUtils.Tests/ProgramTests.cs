/*
 * Runs the built SharpTaskUtils executable as a child process and checks its exit code, its
 * standard output, and the calls that the stubs/User32 library writes to standard error. Runner
 * sets up each run with the library path and a desktop file chosen by the test. SleepCopy gives a
 * test a process whose name and folder match nothing else. ActionTests covers actions 1, 2 and 4
 * to 7 and bad input; StopServerTests drives action 3 against the programs built into stubs/bin.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace SharpTaskUtils.Tests
{
    /// <summary>
    /// Runs the built program as scripts do, with the User32 stand-in of stubs/User32 on the
    /// library path and the given desktop file.
    /// </summary>
    internal static class Runner
    {
        /// <summary>
        /// Climbs five folders from the test output folder; every stubs path in these tests is
        /// joined to this root.
        /// </summary>
        public static readonly String Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        public static (Int32 ExitCode, String Output, String Error) Run(String desktop, params String[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SharpTaskUtils"), args);
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // Puts stubs/User32 on the dynamic loader's search path, so the program's User32 calls
            // reach that library and are written to standard error.
            info.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "User32");
            info.Environment["USER32_DESKTOP"] = desktop;
            using (Process process = Process.Start(info))
            {
                // Standard error is read asynchronously while standard output is read to the end,
                // so a child that fills the error pipe cannot block both sides.
                Task<String> error = process.StandardError.ReadToEndAsync();
                String output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error.Result);
            }
        }
    }

    /// <summary>
    /// A copy of /bin/sleep under a unique name in a temp folder of its own, so that only this
    /// process matches the name with the folder as fileNameMustStartsWith.
    /// </summary>
    internal sealed class SleepCopy : IDisposable
    {
        /// <summary>
        /// Each instance gets a fresh temp folder ending in "/", so Folder + Name is the
        /// executable's path and Folder can be passed as the prefix argument.
        /// </summary>
        public readonly String Folder = Directory.CreateTempSubdirectory().FullName + "/";
        public readonly String Name;
        public readonly Process Process;

        public SleepCopy(String name = null)
        {
            // The default name is "slp" plus the first ten hex digits of a new GUID, 13 characters
            // in all; the fallback test passes "ConfigServer" instead.
            Name = name ?? "slp" + Guid.NewGuid().ToString("N").Substring(0, 10);
            File.Copy("/bin/sleep", Folder + Name);
            // The process runs sleep with the argument 60, which keeps it alive for the whole
            // test.
            Process = Process.Start(Folder + Name, "60");
        }

        public void Dispose()
        {
            if (!Process.HasExited)
            {
                Process.Kill();
            }
            // The process is reaped before its folder and executable are deleted.
            Process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    public class ActionTests
    {
        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            var result = Runner.Run("");
            Assert.Equal(3, result.ExitCode);
            Assert.Contains("<int action 7=RefreshTaskbarNotificationArea>", result.Output);
        }

        [Fact]
        public void IsProcessRunningMatchesNameAndPrefix()
        {
            using (SleepCopy copy = new SleepCopy())
            {
                // Exit code 1 means a match: the name matches with or without ".exe", but not when
                // the prefix names another folder.
                Assert.Equal(1, Runner.Run("", "1", copy.Name, copy.Folder).ExitCode);
                Assert.Equal(1, Runner.Run("", "1", copy.Name + ".exe", copy.Folder).ExitCode);
                Assert.Equal(0, Runner.Run("", "1", copy.Name, copy.Folder + "other/").ExitCode);
            }
        }

        [Fact]
        public void StopOrKillKillsOnlyWhenAsked()
        {
            using (SleepCopy copy = new SleepCopy())
            {
                // The arguments are name, 300, a kill flag of false, and the folder; the run times
                // out with exit 2 and leaves sleep running, while a flag of true gives exit 0 and
                // sleep ends.
                var timedOut = Runner.Run("", "2", copy.Name, "300", "false", copy.Folder);
                Assert.Equal(2, timedOut.ExitCode);
                Assert.Contains("RESULT_TIMEOUT", timedOut.Output);
                Assert.False(copy.Process.HasExited);

                Assert.Equal(0, Runner.Run("", "2", copy.Name, "300", "true", copy.Folder).ExitCode);
                Assert.True(copy.Process.WaitForExit(5000));
            }
        }

        [Fact]
        public void BadInputIsAnErrorOrUnknownAction()
        {
            // A non-numeric action or timeout gives exit 4 with the format error, and the unknown
            // action 9 gives exit 3.
            var notANumber = Runner.Run("", "x", "name");
            Assert.Equal(4, notANumber.ExitCode);
            Assert.Contains("'x' was not in a correct format", notANumber.Output);
            Assert.Equal(4, Runner.Run("", "2", "name", "soon").ExitCode);
            Assert.Equal(3, Runner.Run("", "9", "name").ExitCode);
        }

        [Theory]
        [InlineData("4", "msg=0x12 wParam=0x1 ")]
        [InlineData("5", "msg=0x111 wParam=0x401 ")]
        [InlineData("6", "msg=0x10 wParam=0x0 ")]
        public void PostsMessageToMatchingProcess(String action, String message)
        {
            using (SleepCopy copy = new SleepCopy())
            {
                var result = Runner.Run("", action, copy.Name, copy.Folder);
                Assert.Equal(0, result.ExitCode);
                // Each action makes exactly one PostMessage call with its own msg and wParam.
                Assert.Equal("PostMessage hWnd=0 " + message + "lParam=0x0\n", result.Error);
            }
        }

        [Fact]
        public void RefreshTouchesEveryGridPointOfTheToolbars()
        {
            // Each lParam packs x in the low 16 bits and y in the high 16, so 0x50000 is (0,5) and
            // 0x5000a is (10,5).
            var tray = Runner.Run(Path.Combine(Runner.Root, "stubs", "User32", "desktop.txt"), "7");
            Assert.Equal(0, tray.ExitCode);
            String[] points = { "0x0", "0x50000", "0x5", "0x50005", "0xa", "0x5000a" };
            Assert.Equal(points.Select(p => "SendMessage hWnd=4 msg=0x200 wParam=0x0 lParam=" + p), tray.Error.Split('\n', StringSplitOptions.RemoveEmptyEntries));

            String promoted = Path.GetTempFileName();
            File.WriteAllText(promoted, "1 0 800 40 Shell_TrayWnd\n2 1 200 40 TrayNotifyWnd\n3 2 150 40 SysPager\n"
                + "4 3 5 5 ToolbarWindow32 User Promoted Notification Area\n5 0 100 100 NotifyIconOverflowWindow\n"
                + "6 5 5 5 ToolbarWindow32 Overflow Notification Area\n");
            var result = Runner.Run(promoted, "7");
            // The file is deleted before the asserts, so a failing assert does not leave it
            // behind.
            File.Delete(promoted);
            Assert.Equal(0, result.ExitCode);
            // With this desktop, window 6 is touched before window 4, each once, at lParam 0x0.
            Assert.Equal("SendMessage hWnd=6 msg=0x200 wParam=0x0 lParam=0x0\nSendMessage hWnd=4 msg=0x200 wParam=0x0 lParam=0x0\n", result.Error);

            Assert.Equal(4, Runner.Run("", "7").ExitCode);
        }
    }

    /// <summary>
    /// Action 3 against the stand-ins of stubs/: these tests use port 9005 and so run one after
    /// the other, in this class.
    /// </summary>
    public class StopServerTests
    {
        [Fact]
        public void StopsServerOverSoapThenItsAppGuard()
        {
            String folder = Path.Combine(Runner.Root, "stubs", "bin");
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(folder, "ConfigServer"));
            info.RedirectStandardOutput = true;
            using (Process server = Process.Start(info))
            using (Process guard = Process.Start(Path.Combine(folder, "AppGuard")))
            {
                // Waiting for this line ensures the listener is up before action 3 sends its
                // request.
                Assert.Equal("Listening on port 9005.", server.StandardOutput.ReadLine());

                var result = Runner.Run("", "3", "ConfigServer", folder);

                Assert.Equal(0, result.ExitCode);
                Assert.Contains("<ConfigureResponse />", result.Output);
                // After the SOAP reply, the AppGuard and the server must both end within five
                // seconds.
                Assert.True(guard.WaitForExit(5000));
                Assert.True(server.WaitForExit(5000));
                Assert.Contains("Received POST Configure: ", server.StandardOutput.ReadToEnd());
            }
        }

        [Fact]
        public void FallsBackToQuitAndKillWhenServerDoesNotAnswer()
        {
            // This copy of sleep carries the server's name but answers nothing on port 9005, so
            // action 3 posts one message and the process still ends.
            using (SleepCopy copy = new SleepCopy("ConfigServer"))
            {
                var result = Runner.Run("", "3", "ConfigServer", copy.Folder);
                Assert.Equal(0, result.ExitCode);
                Assert.Equal("PostMessage hWnd=0 msg=0x12 wParam=0x1 lParam=0x0\n", result.Error);
                Assert.True(copy.Process.WaitForExit(5000));
            }
        }
    }
}
