/*
 * Console entry point that reads an action number and a process name from the command line. It
 * calls the matching TaskUtils operation or its own shutdown routine, prints the resulting
 * ResultCode name and returns its numeric value as the exit code. Action 3 takes several steps: it
 * asks a local SOAP service to shut down, falls back to WM_QUIT and a forced kill, then stops
 * AppGuard processes from the same folder before waiting for the target to exit. Parsing errors
 * and exceptions thrown by the operations surface as RESULT_ERROR.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using ProjectBase.Utils;

namespace SharpTaskUtils
{
    class Program
    {
        /// <summary>
        /// Milliseconds; the default wait for action 2 and the final wait in KillXTAccess.
        /// </summary>
        private const Int32 DEFAULT_TIMEOUT = 35000;

        private static bool SendShutdownRequest()
        {
            bool result = false;
            try
            {
                String httpMsg;
                // The SOAP body is an embedded resource named after the assembly plus ".stop.xml";
                // if it is missing, the stream is null, the StreamReader constructor throws, and
                // the method returns false.
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(Assembly.GetExecutingAssembly().GetName().Name + ".stop.xml");
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    httpMsg = streamReader.ReadToEnd();
                }

                Console.WriteLine("Sending SOAP request...");
                Uri address = new Uri("http://localhost:9005/Services/AdvISE/ConfigServer");
                HttpWebRequest request = (HttpWebRequest)WebRequest.CreateDefault(address);
                request.ContentType = "text/xml; charset=utf-8";
                request.Method = "POST";
                request.Accept = "text/xml";
                request.Headers.Add("SOAPAction", "Configure");
                // Unbuffered, the body goes out as it is written, so a server that can't be
                // reached fails GetRequestStream and the result stays false.
                request.AllowWriteStreamBuffering = false;
                request.SendChunked = true;

                StreamWriter streamWriter = new StreamWriter(request.GetRequestStream(), Encoding.UTF8);
                streamWriter.Write(httpMsg);
                streamWriter.Flush();
                streamWriter.Close();

                request.Timeout = 10000;

                Console.WriteLine("Request sent.");

                // Success is recorded once the body is written, before the response is read, so a
                // failed or timed-out response still counts as a delivered shutdown request.
                result = true;

                Console.WriteLine("Reading answer...");

                // The response body is only printed to the console; its content does not affect
                // the result.
                using (WebResponse response = request.GetResponse())
                {
                    StreamReader streamReader = new StreamReader(response.GetResponseStream());
                    Console.WriteLine(streamReader.ReadToEnd());
                    streamReader.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return result;
        }

        private static ResultCode KillXTAccess(String processName, String fileNameMustStartsWith)
        {
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                if (TaskUtils.ProcessMatch(process, fileNameMustStartsWith))
                {
                    // Read before any shutdown step, because MainModule can no longer be read
                    // after the process exits; e.g. "C:\XT\Access.exe" gives "c:\xt".
                    String path = Path.GetDirectoryName(process.MainModule.FileName).ToLower();

                    // The request goes to a fixed local address, not to this particular process,
                    // and is sent once for each matching process.
                    bool nicelyClosed = SendShutdownRequest();
                    if (!nicelyClosed)
                    {
                        // Fallback when the request could not be written: post WM_QUIT, allow 7
                        // seconds, then kill.
                        TaskUtils.PostMessage(process.MainWindowHandle, TaskUtils.WM_QUIT, 1, 0);

                        if (!process.WaitForExit(7000))
                        {
                            process.Kill();
                        }
                    }

                    // The directory and a separator are passed as the path prefix, so only AppGuard
                    // instances started from this folder or one below it are stopped.
                    TaskUtils.Taskkill("AppGuard", 5000, true, path + Path.DirectorySeparatorChar);

                    Console.WriteLine("Waiting for " + processName + " to exit...");

                    // Gives a process that accepted the shutdown request up to 35 s more; if it
                    // already ended through the fallback, the wait returns at once.
                    if (!process.WaitForExit(DEFAULT_TIMEOUT))
                    {
                        process.Kill();
                    }
                }
            }

            return ResultCode.RESULT_OK;
        }

        private static ResultCode DoIt(string[] args)
        {
            // With no arguments the usage text is shown, the program pauses 5 seconds and exits
            // with 3 (RESULT_UNKNOWN_ACTION).
            if (args.Length < 1)
            {
                Console.WriteLine(
                    "Usage: " + Environment.NewLine +
                    "<int action 1=IsProcessRunning> <string processName> [string fileNameMustStartsWith]" + Environment.NewLine +
                    "<int action 2=StopOrKillProcess> <string processName> [int timeOut (ms)] [bool killIfTimeOut] [string fileNameMustStartsWith]" + Environment.NewLine +
                    "<int action 3=StopOrKillXTAccess> <string processName> [string fileNameMustStartsWith]" + Environment.NewLine +
                    "<int action 4=SendWM_QUIT> <string processName> [string fileNameMustStartsWith]" + Environment.NewLine +
                    "<int action 5=SendWM_CUSTOM_CLOSE> <string processName> [string fileNameMustStartsWith]" + Environment.NewLine +
                    "<int action 6=SendWM_CLOSE> <string processName> [string fileNameMustStartsWith]" + Environment.NewLine +
                    "<int action 7=RefreshTaskbarNotificationArea>");
                Thread.Sleep(5000);
                return ResultCode.RESULT_UNKNOWN_ACTION;
            }

            try
            {
                // A non-numeric action, timeout or flag throws here or below and ends in the catch
                // with RESULT_ERROR (4).
                Int32 action = Int32.Parse(args[0]);

                String processName = "";
                if (args.Length > 1)
                    processName = Path.GetFileNameWithoutExtension(args[1]);

                if (action == 1) //IsProcessRunning
                {
                    String fileNameMustStartsWith = "";
                    if (args.Length > 2)
                        fileNameMustStartsWith = args[2];

                    return TaskUtils.IsProcessRunning(processName, fileNameMustStartsWith);
                }
                else if (action == 2) //StopOrKillProcess
                {
                    Int32 timeOut = DEFAULT_TIMEOUT;
                    bool killIfTimeOut = false;
                    String fileNameMustStartsWith = "";

                    // Optional arguments are positional, so passing a path prefix needs the
                    // timeout and kill flag first, e.g. "2 tool 10000 true c:\bin\"; Boolean.Parse
                    // accepts "true" or "false" in any letter case.
                    if (args.Length > 2)
                        timeOut = Int32.Parse(args[2]);

                    if (args.Length > 3)
                        killIfTimeOut = Boolean.Parse(args[3]);

                    if (args.Length > 4)
                        fileNameMustStartsWith = args[4];

                    return TaskUtils.Taskkill(processName, timeOut, killIfTimeOut, fileNameMustStartsWith);
                }
                else if (action == 3) //StopOrKillXTAccess
                {
                    String fileNameMustStartsWith = "";
                    if (args.Length > 2)
                        fileNameMustStartsWith = args[2];

                    return KillXTAccess(processName, fileNameMustStartsWith);
                }
                else if (action == 4) //SendWM_QUIT
                {
                    String fileNameMustStartsWith = "";
                    if (args.Length > 2)
                        fileNameMustStartsWith = args[2];

                    return TaskUtils.TryQuit(processName, fileNameMustStartsWith);
                }
                else if (action == 5) //SendWM_CUSTOM_CLOSE
                {
                    String fileNameMustStartsWith = "";
                    if (args.Length > 2)
                        fileNameMustStartsWith = args[2];

                    return TaskUtils.TryCustomClose(processName, fileNameMustStartsWith);
                }
                else if (action == 6) //SendWM_CLOSE
                {
                    String fileNameMustStartsWith = "";
                    if (args.Length > 2)
                        fileNameMustStartsWith = args[2];

                    return TaskUtils.TryClose(processName, fileNameMustStartsWith);
                }
                else if (action == 7) //RefreshTaskbarNotificationArea
                {
                    // Any further arguments are ignored for this action.
                    return TaskUtils.RefreshTaskbarNotificationArea();
                }
                else
                {
                    return ResultCode.RESULT_UNKNOWN_ACTION;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return ResultCode.RESULT_ERROR;
            }
        }

        static int Main(string[] args)
        {
            ResultCode result = DoIt(args);
            Console.WriteLine(result.ToString());
            // Exit codes: 0 for success or not running, 1 running, 2 timeout, 3 unknown action, 4
            // error.
            return (Int32)result;
        }
    }
}
