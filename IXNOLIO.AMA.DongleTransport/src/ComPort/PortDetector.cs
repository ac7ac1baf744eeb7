/*
 * Finds the dongle's port by probing every serial port name. Each port is opened at 115200 baud,
 * sent a four-byte probe, given 100 ms, and then closed. Any port whose DataReceived fires records
 * its name in portName. After all ports are tried, DetectPortName polls for up to about one second
 * and returns the name, or null if none answered. If several ports answer, the last one to answer
 * wins.
 */
using System;
using System.IO.Ports;
using System.Threading;
using NLog;

namespace IXNOLIO.AMA.DongleTransport.ComPort
{
    public class PortDetector
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private string portName;
        private SerialPort sp;
        
        public PortDetector()
        {
            portName = null;
        }
        
        public string DetectPortName()
        {
            foreach (var comPort in SerialPort.GetPortNames())
            {
                Log.Info("Check " + comPort + " for BLE-stick...");
                
                sp = new SerialPort(comPort, 115200, Parity.None, 8, StopBits.One);
                try
                {
                    sp.DataReceived += ComDataReceived;
                    sp.Open();
                    byte[] data = {0x00, 0x00, 0x00, 0x01};
                    sp.Write(data, 0, data.Length);
                    Thread.Sleep(100);
                }
                catch (Exception e)
                {
                    Log.Error(e, "BLE-stick does not seem to be connected to: " + comPort + ". Exception: " + e.Message);
                }
                finally
                {
                    // The port is closed even when opening or writing failed, and the next name
                    // gets a fresh SerialPort.
                    sp.Close();
                }
            }
            
            // Up to 100 checks, 10 ms apart, stopping as soon as a name has been set.
            for (int i = 0; i < 100; i++)
            {
                Thread.Sleep(10);
                if (portName != null)
                {
                    break;
                }
            }
            
            return portName;
        }

        public void ComDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            Log.Debug($"Got a COM data event: {e.GetType()}");
            if (sender is SerialPort sp)
            {
                portName = sp.PortName;
                Log.Info("Received answer from " + portName + ".");
            }
        }
    }
}
