/*
 * Drives one remote characteristic over the dongle's HCI link, identified by a connection handle
 * and an attribute handle. Data writes go straight out through ComDataService.SendPacket without
 * waiting for a reply. The indicate and notify switches each write a two-byte value to the
 * attribute one above the handle, then wait for a ProcedureCompleted event from the shared
 * EventDispatcher. ProcedureCompleted completes the shared AttributeClientTaskCompletionSource
 * with the event's success flag. Each switch subscribes before sending and unsubscribes after the
 * wait, so the handler is only attached while a request is pending.
 */
using AmaUtils;
using IXNOLIO.AMA.DongleTransport.ComPort;
using IXNOLIO.AMA.DongleTransport.HCI.Command;
using IXNOLIO.AMA.DongleTransport.HCI.Event;
using NLog;
using System;
using System.Threading.Tasks;

namespace IXNOLIO.AMA.DongleTransport.GATT
{
    class HciBleCharacteristic
    {
        /// <summary>
        /// TaskCompletionSource for StartIndicate, StopIndicate, StartNotify and StopNotify.
        /// </summary>
        public TaskCompletionSource<bool> AttributeClientTaskCompletionSource { get; set; }
        /// <summary>
        /// Only ProcedureCompleted events carrying this handle complete the pending task, and every
        /// write and send here targets this connection.
        /// </summary>
        private readonly ushort connectionHandle;
        /// <summary>
        /// Data goes to this handle as is, while the configuration writes go to handle + 1.
        /// </summary>
        private readonly ushort handle;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        internal HciBleCharacteristic(ushort connectionHandle, ushort handle)

        {
            this.connectionHandle = connectionHandle;
            this.handle = handle;
        }

        internal async Task<bool> StartIndicateAsync()
        {
            // Subscribing and creating the source before sending means a quick reply still finds a
            // listener and a fresh task to complete.
            EventDispatcher.GetInstance().ProcedureCompletedReceived += ProcedureCompleted;
            AttributeClientTaskCompletionSource = new TaskCompletionSource<bool>();
            // Written little-endian as 0x0002; StartNotifyAsync writes 0x0001 and StopNotifyAsync
            // 0x0000, which is the only difference between the three requests.
            ComDataService.SendCommand(new WriteAttribute()
            {
                ConnectionHandle = connectionHandle,
                AttributeHandle = (ushort)(handle + 1), /* Offset by one for some reason! BT QualificationKit */
                Valuebytes = new byte[] { 0x02, 0x00 }
            });
            // A timeout throws here; the unsubscribe below runs all the same.
            try
            {
                return await AttributeClientTaskCompletionSource.Task.TimeoutAfter(2000);
            }
            finally
            {
                EventDispatcher.GetInstance().ProcedureCompletedReceived -= ProcedureCompleted;
            }
        }

        internal async Task<bool> StopIndicateAsync()
        {
            // Indications and notifications are both turned off by writing zero, so this shares
            // StopNotifyAsync, including its false result on timeout.
            return await StopNotifyAsync();
        }


        internal async Task<bool> StartNotifyAsync()
        {
            EventDispatcher.GetInstance().ProcedureCompletedReceived += ProcedureCompleted;
            AttributeClientTaskCompletionSource = new TaskCompletionSource<bool>();
            ComDataService.SendCommand(new WriteAttribute()
            {
                ConnectionHandle = connectionHandle,
                AttributeHandle = (ushort)(handle + 1), /* Offset by one for some reason! BT QualificationKit */
                Valuebytes = new byte[] { 0x01, 0x00 }
            });
            try
            {
                return await AttributeClientTaskCompletionSource.Task.TimeoutAfter(2000);
            }
            finally
            {
                EventDispatcher.GetInstance().ProcedureCompletedReceived -= ProcedureCompleted;
            }
        }

        internal async Task<bool> StopNotifyAsync()
        {
            // Unlike the start methods, a timeout here is caught and logged, and the method
            // returns false rather than throwing.
            try
            {
                EventDispatcher.GetInstance().ProcedureCompletedReceived += ProcedureCompleted;
                AttributeClientTaskCompletionSource = new TaskCompletionSource<bool>();                   
                ComDataService.SendCommand(new WriteAttribute()
                {
                    ConnectionHandle = connectionHandle,
                    AttributeHandle = (ushort)(handle + 1), /* Offset by one for some reason! BT QualificationKit */
                    Valuebytes = new byte[] { 0x00, 0x00 }
                });
                var result = await AttributeClientTaskCompletionSource.Task.TimeoutAfter(2000);
                EventDispatcher.GetInstance().ProcedureCompletedReceived -= ProcedureCompleted;
                return result;
            }
            catch (TimeoutException)
            {
                Log.Trace("StopNotify timed out. Seems the connection is lost anayway...");
                EventDispatcher.GetInstance().ProcedureCompletedReceived -= ProcedureCompleted;
                return false;
            }
        }

        internal void WriteData(byte[] data)
        {
            /* Legacy: No WriteCommand on connection is established on the underlying protocol and can't
             * be enabled. ReadRequests are also not used anymore (07.07.2017), because
             * WriteCommand is faster and shorter anyway */
            Log.Trace("Write data: " + data.ToHex());
            ComDataService.SendPacket(data, connectionHandle, handle);
            Log.Trace("Data written.");
        }

        private void ProcedureCompleted(ProcedureCompleted completed)
        {
            if (completed.IsForActualConnectionHandle(connectionHandle))
            {
                Log.Debug($"Setting AttributeClientTCS to completed. {completed.ConnectionHandle}");
                // TrySetResult ignores a second completion for the same request, and the null
                // check covers events arriving before any request has created a source.
                AttributeClientTaskCompletionSource?.TrySetResult(completed.Successful);
            }
        }
    }
}
