/*
 * Saves the client's login flag, the shared LoginStateHolder state, the UPN and the paired device
 * id to a small text file beside the executing assembly, and reads them back once. Persist writes
 * one value per line and Restore reads the same lines in the same order, so the two must change
 * together. Restore applies the file only if it is recent enough, and deletes it whether or not it
 * was used.
 */
using System.IO;
using System;
using System.Reflection;
using NLog;
using AmaUtils;
using AMAP;

namespace IXNOLIO.AMA.DeviceService.AmaClient
{
    public class AmaClientState
    {
        static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        internal void Persist(IAmaClient client)
        {
            if (client == null) { return; }

            // The file sits in the folder of the executing assembly, so Persist and Restore find
            // the same file only while running from the same install folder.
            var filePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\amaClient.dat";
            if(File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            Log.Debug("Persisting client state...");
            using (StreamWriter stream = new StreamWriter(filePath))
            {
                // Line layout: 1 or 0 for LoggedInWithAma, the LoginState as an integer, the UPN,
                // then the device id only when a device is paired.
                stream.WriteLine(client.LoggedInWithAma ? "1" : "0");
                stream.WriteLine((int)LoginStateHolder.State);
                stream.WriteLine(client.Upn);
                if (client.PairedDevice != null)
                {
                    stream.WriteLine(client.PairedDevice?.DeviceId);
                }
            }
            Log.Debug("Client state successfully written to file.");
        }

        internal void Restore(IAmaClient client, int validMilliseconds)
        {
            if (client == null) { return; }

            Log.Debug("Restoring client state...");
            var filePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\amaClient.dat";
            if (File.Exists(filePath))
            {

                // Example: with validMilliseconds 30000, a file written 10 seconds ago is
                // restored, while one written 40 seconds ago is skipped.
                if (File.GetLastWriteTime(filePath) > DateTime.Now.AddMilliseconds(-1*validMilliseconds))
                {
                    using (StreamReader stream = new StreamReader(filePath))
                    {
                        var line = stream.ReadLine();
                        Log.Trace($"Setting client property LoggedIndWithAma to {line == "1"}");
                        client.LoggedInWithAma = line == "1";
                        line = stream.ReadLine();
                        Log.Trace("Setting LogginStateHolder.State to " + line);
                        // Only 0 to 3 are mapped; any other text, or a missing line, leaves
                        // LoginStateHolder.State as it was.
                        switch (line)
                        {
                            case "0": LoginStateHolder.State = LoginState.Disconnected; break;
                            case "1": LoginStateHolder.State = LoginState.WaitingForAma; break;
                            case "2": LoginStateHolder.State = LoginState.Online; break;
                            case "3": LoginStateHolder.State = LoginState.ConnectionLost; break;
                            default: break;
                        }
                        line = stream.ReadLine();
                        client.Upn = line;
                        // The device id goes to LastConnectedDeviceId, not PairedDevice; a missing
                        // fourth line leaves the current value untouched.
                        line = stream.ReadLine();
                        if(!String.IsNullOrEmpty(line))
                        {
                            client.LastConnectedDeviceId = line;
                        }
                        Log.Debug("Client state successfully restored.");
                    }
                }
                else
                {
                    Log.Debug("Restore file too old!");
                }
                // The file is removed after a restore and also when it is stale, so each saved
                // state is applied at most once.
                File.Delete(filePath);
            }
            else
            {
                Log.Debug("No restore file found!");
            }
            
        }
    }
}
