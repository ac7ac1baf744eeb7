using AmaUtils;
using NLog;
using SystrayGUI.IPC;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Application = System.Windows.Forms.Application;

namespace SystrayApp
{
    /// <summary>
    /// The tray program's start. It serves the pipe the service writes to, asks the service once
    /// for the current device, and runs the Windows Forms message loop the tray icon and the WPF
    /// windows need.
    /// </summary>
    static class Program
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The pipe the service writes the device id (or "null") and the "ama:" commands to, in
        /// UTF-8, one message a connection.
        /// </summary>
        private const string SystrayPipeName = "ixnolioSystrayPipe";

        /// <summary>
        /// An "ama:" link opened while the program runs starts a second process with the link as
        /// its argument; that process hands the link to the running one and ends.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && SendToRunningInstance(args[0]))
            {
                return;
            }

            Run(args);
        }

        /// <summary>
        /// Shows the tray icon and serves the pipe until the message loop ends.
        /// </summary>
        private static void Run(string[] args)
        {
            using (var viewManager = new ViewManager())
            {
                new Thread(() => ServePipe(viewManager)) { IsBackground = true, Name = SystrayPipeName }.Start();

                Task.Run(() =>
                {
                    if (args.Length > 0)
                    {
                        Handle(viewManager, args[0]);
                    }

                    // The service only writes to the pipe when the device changes.
                    var deviceId = PipeClient.SendToBleService("getDeviceId");
                    if (deviceId != null)
                    {
                        Handle(viewManager, deviceId);
                    }
                });

                Application.Run();
            }
        }

        /// <summary>
        /// Reads one message a connection, until the writer closes, and hands it on after the pipe
        /// is closed, so the next writer can connect meanwhile. Ends when the pipe cannot be made.
        /// </summary>
        private static void ServePipe(ViewManager viewManager)
        {
            while (true)
            {
                NamedPipeServerStream server;
                try
                {
                    server = new NamedPipeServerStream(SystrayPipeName, PipeDirection.InOut, 1);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Log.Error("Cannot serve " + SystrayPipeName + ": " + e.Message);
                    return;
                }

                string message;
                using (server)
                {
                    try
                    {
                        server.WaitForConnection();
                        message = Encoding.UTF8.GetString(StreamUtils.ReadStreamCompleteAsbytes(server));
                    }
                    catch (IOException e)
                    {
                        Log.Warn("Could not read from " + SystrayPipeName + ": " + e.Message);
                        continue;
                    }
                }

                Handle(viewManager, message);
            }
        }

        /// <summary>
        /// Logs what a message's handling throws, so the pipe goes on serving.
        /// </summary>
        private static void Handle(ViewManager viewManager, string message)
        {
            try
            {
                viewManager.HandlePipeCommand(message);
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not handle '" + message + "'");
            }
        }

        /// <summary>
        /// Writes the message to the running instance's pipe; false when no instance serves it.
        /// </summary>
        private static bool SendToRunningInstance(string message)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", SystrayPipeName, PipeDirection.Out))
                {
                    client.Connect(1000);
                    var data = Encoding.UTF8.GetBytes(message);
                    client.Write(data, 0, data.Length);
                    return true;
                }
            }
            catch (Exception e) when (e is TimeoutException || e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
