/*
 * Wraps one System.IO.Ports.SerialPort. Open creates and opens it from the settings properties,
 * and Send writes bytes to it. Incoming bytes are read in the DataReceived handler and passed
 * whole to RxDataCallback, and disposal is reported through PortDisposed. Settings take effect
 * only at the next Open, since Open copies them into a new SerialPort. Failures in Open, Close,
 * Send and reading are caught and logged; Open and Send report them by returning false.
 */
using System;
using System.IO.Ports;
using AmaUtils;
using NLog;

namespace IXNOLIO.AMA.DongleTransport.ComPort
{
    public class ComInterface
    {
        public delegate void ReceiveDataHandler(byte[] data);

        public delegate void PortDisposedDelegate();

        private static readonly Logger Log = LogManager.GetLogger("RawData");

        private SerialPort serialPort;


        public ComInterface() { }
        
        public ComInterface(string portName)
        {
            PortName = portName;
        }

        public int BaudRate { get; set; } = 256000;

        public int DataBits { get; set; } = 8;

        /// <summary>
        /// Handshake and Parity default to 0, which are Handshake.None and Parity.None.
        /// </summary>
        public Handshake Handshake { get; set; }

        public Parity Parity { get; set; }

        public string PortName { get; set; }

        public StopBits StopBits { get; set; } = StopBits.One;
        
        public ReceiveDataHandler RxDataCallback { get; set;}
        
        public PortDisposedDelegate PortDisposed { get; set; }


        public void Close()
        {
            try
            {
                if (serialPort == null)
                {
                    return;
                }

                Log.Info("===== Closing COM-port...");
                // DataReceived is detached before the port closes, so no new read is handed to
                // ComPortDataReceived from this port.
                serialPort.DataReceived -= ComPortDataReceived;
                serialPort.Close();
                Log.Info("===== COM-port closed");
            }
            catch (Exception e)
            {
                Log.Error(e, "Error on closing serial port: " + e.Message);
            }
        }

        /// <summary>
        /// Each call builds a new SerialPort. If opening throws, the field still holds that
        /// unopened port and false is returned.
        /// </summary>
        public virtual bool Open()
        {
            try
            {
                Log.Info("Opening serial port...");
                serialPort = new SerialPort
                {
                    BaudRate = BaudRate,
                    DataBits = DataBits,
                    Handshake = Handshake,
                    Parity = Parity,
                    PortName = PortName,
                    StopBits = StopBits,
                    RtsEnable = true,
                    DtrEnable = true
                };

                serialPort.DataReceived += ComPortDataReceived;

                // Closing disposes the SerialPort and raises Disposed, so Close also ends up
                // invoking PortDisposed.
                serialPort.Disposed += OnPortDisposed;
                
                serialPort.ErrorReceived += (s, a) =>
                {
                    Log.Debug($"Received error from serial port: {a.EventType}");
                };
                
                serialPort.Disposed += (s, a) =>
                {
                    Log.Debug("Serial port has been disposed!");
                };
                 
                serialPort.Open();
                // Any bytes already waiting in either buffer when the port opens are thrown away.
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();

                Log.Info("Serial port successfully opened!");
            }
            catch (Exception e)
            {
                Log.Error(e, "Error on opening serial port: " + e.Message);

                return false;
            }

            return true;
        }

        /// <summary>
        /// If Open was never called, serialPort is null; the resulting exception is caught like a
        /// write failure and false is returned.
        /// </summary>
        public virtual bool Send(byte[] data)
        {
            try
            {
                Log.Trace("TX -->: " + data.ToHex());
                serialPort.Write(data, 0, data.Length);
            }

            catch (Exception e)
            {
                Log.Info(e, "Could not write to port: " + e.StackTrace);
                return false;
            }

            Log.Trace("Data written");
            return true;
        }
        
        
        private void OnPortDisposed(object sender, EventArgs e)
        {
            Log.Warn($"Received disposed from serial port: {e}");
            PortDisposed?.Invoke();
        }

        /// <summary>
        /// SerialPort raises DataReceived on a thread of its own, so RxDataCallback and the parsing
        /// behind it run on that thread too.
        /// </summary>
        private void ComPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (serialPort == null)
            {
                Log.Warn("Serial port is null!");
                return;
            }
            
            try
            {
                // Only the bytes available at this moment are read, so a frame may be split across
                // several calls; the parser joins the pieces.
                int packetlength = serialPort.BytesToRead;
                if (packetlength > 0)
                {
                    var buffer = new byte[packetlength];
                    serialPort.Read(buffer, 0, packetlength);
                    Log.Trace("--> RX: " + buffer.ToHex());
                    // If no RxDataCallback is set, this throws, and the exception is logged like a
                    // failed read.
                    RxDataCallback.Invoke(buffer);
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Failed to read data from serial port: " + ex.Message);
            }
        }
    }
}
