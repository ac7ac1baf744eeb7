/*
 * Holds the single static serial connection to the dongle. Start opens a ComInterface on Port and
 * wires a ComDataListener whose HCI events go to the EventDispatcher singleton. The send methods
 * encode HCI commands and write them to that port. Port must be set before Start. When the
 * SerialPort is disposed, PortDisposed clears the shared interface, so later sends meet a null
 * port until Start runs again.
 */
using System;
using IXNOLIO.AMA.DongleTransport.HCI.Command;
using IXNOLIO.AMA.DongleTransport.HCI.Event;
using NLog;

namespace IXNOLIO.AMA.DongleTransport.ComPort
{
    internal class ComDataService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private static ComInterface portInterface;
        
        
        public static string Port { get; set;}

        
        public static bool IsStarted { get; set; }
        
        
        public static void Start()
        {
            // Any earlier interface is closed first. Its PortDisposed handler is still attached,
            // so closing it may clear portInterface just before the new one is assigned.
            portInterface?.Close();
            portInterface = new ComInterface(Port);
            portInterface.PortDisposed += PortDisposed;

            if (portInterface.Open())
            {
                var listener = new ComDataListener(portInterface);
                listener.HciEventReceived += EventDispatcher.GetInstance().OnHciEventReceived;
                listener.StartListen();

                IsStarted = true;
            }
            else
            {
                Log.Warn("Port could not be opened");
                IsStarted = false;
                
                // By the time this throws, IsStarted is false and PortDisposed is already attached
                // to the new interface.
                throw new Exception("Could not open serial port!");
            }
        }

        public static void Stop()
        {
            try
            {
                if (portInterface != null)
                {
                    // PortDisposed is detached before Close because closing disposes the
                    // SerialPort, which would otherwise run PortDisposed. As a result,
                    // portInterface keeps the closed instance after Stop.
                    portInterface.PortDisposed -= PortDisposed;
                    portInterface.Close();
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not stop cleanly: " + e.Message);
            }

            IsStarted = false;
        }

        public static bool SendCommand(IHciCommand command)
        {
            Log.Trace("Sending command...");
            var sent = SendRawData(command.GetEncodedPacket());
            Log.Trace("Command was sent.");
            return sent;
        }

        public static bool SendPacket(byte[] message, ushort connectionHandleToUse, ushort handleToSendTo)
        {
            // A handle of 0 counts as unset: nothing is sent and false is returned.
            if (handleToSendTo == 0)
            {
                Log.Warn("CharacteristicHandle not set. Could not send message!");
                return false;
            }

            Log.Trace("Sending packet...");
            var attWriteCommand = new WriteCommand
            {
                ConnectionHandle = connectionHandleToUse,
                AttributeHandle = handleToSendTo,
                Valuebytes = new byte[message.Length]
            };
            
            // The bytes are copied into a new array of the same length, so the command holds its
            // own copy of message.
            Buffer.BlockCopy(message, 0, attWriteCommand.Valuebytes, 0, message.Length);

            var sent = SendCommand(attWriteCommand);
            Log.Trace("Packet was sent.");

            return sent;
        }

        private static bool SendRawData(byte[] data)
        {
            Log.Trace("Sending rawdata...");
            // Throws NullReferenceException if the port was never started or was disposed;
            // failures in Send itself are caught there, logged and returned as false.
            var sent = portInterface.Send(data);
            Log.Trace("Rawdata was sent.");
            return sent;
        }
        
        private static void PortDisposed()
        {
            portInterface = null;
        }
    }
}
