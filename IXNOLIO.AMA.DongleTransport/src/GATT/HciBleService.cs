/*
 * Resolves the GATT handles of the send and receive characteristics for one connection handle and
 * caches an HciBleCharacteristic for each. A lookup sends ReadByType for a UUID and waits up to
 * 1000 ms for a ProcedureCompleted event on this connection. Meanwhile, AttributeValue events for
 * the connection store the found handle in actualRequestedHandle. Lookups must run one at a time,
 * because they share that field and AttributeClientTaskCompletionSource, and a second lookup
 * replaces both.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using IXNOLIO.AMA.DongleTransport.ComPort;
using IXNOLIO.AMA.DongleTransport.HCI.Command;
using IXNOLIO.AMA.DongleTransport.HCI.Event;
using AmaUtils;
using NLog;

namespace IXNOLIO.AMA.DongleTransport.GATT
{
    internal class HciBleService
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        // must be in string-format for dongle usage
        private const string RECEIVE_CHARACTERISTIC_UUID = "C1EC8E777A10405AA429C195B15650F5";
        private const string SEND_CHARACTERISTIC_UUID = "C1EC8E887A10405AA429C195B15650F5";

        /// <summary>
        /// Every service instance subscribes to the same dispatcher events, so each handler filters
        /// by this handle.
        /// </summary>
        private readonly ushort connectionHandle;
        private ushort actualRequestedHandle;
        private HciBleCharacteristic sendCharacteristic;
        private HciBleCharacteristic receiveCharacteristic;


        public HciBleService(ushort connectionHandle)
        {
            this.connectionHandle = connectionHandle;

            EventDispatcher.GetInstance().AttributeValueReceived += HandleAttributeValueEvent;
            EventDispatcher.GetInstance().ProcedureCompletedReceived += ProcedureCompleted;
        }

        ~HciBleService()
        {
            EventDispatcher.GetInstance().AttributeValueReceived -= HandleAttributeValueEvent;
            EventDispatcher.GetInstance().ProcedureCompletedReceived -= ProcedureCompleted;
        }
        
        
        public TaskCompletionSource<bool> AttributeClientTaskCompletionSource { get; set; }
        
        
        internal async Task<HciBleCharacteristic> GetSendCharacteristicAsync()
        {
            // The characteristic is cached once built, whatever handle it got. If the lookup
            // throws, the field stays null and the next call looks it up again.
            if (sendCharacteristic == null)
            {
                Log.Debug("Reading handle for send characeristic...");
                var handle = await GetCharacteristicHandleForUuidAsync(SEND_CHARACTERISTIC_UUID);
                sendCharacteristic = new HciBleCharacteristic(connectionHandle, handle);
            }

            return sendCharacteristic;
        }

        internal async Task<HciBleCharacteristic> GetReceiveCharacteristicAsync()
        {
            if (receiveCharacteristic == null)
            {
                Log.Debug("Reading handle for receive characeristic...");
                var handle = await GetCharacteristicHandleForUuidAsync(RECEIVE_CHARACTERISTIC_UUID);

                receiveCharacteristic = new HciBleCharacteristic(connectionHandle, handle);
            }

            return receiveCharacteristic;
        }

        private async Task<ushort> GetCharacteristicHandleForUuidAsync(string uuid)
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            
            // Both are reset before the command goes out, so an event answering it finds the new
            // source and a cleared handle.
            actualRequestedHandle = 0;
            AttributeClientTaskCompletionSource = new TaskCompletionSource<bool>();
            ComDataService.SendCommand(new ReadByType() { ConnectionHandle = connectionHandle, UUID = uuid });
                
            // The handle comes from AttributeValue events that arrive before the
            // procedure-completed event; a completion with Successful false still returns whatever
            // handle this lookup stored.
            await AttributeClientTaskCompletionSource.Task.TimeoutAfter(1000);

            stopWatch.Stop();
            Log.Debug($"Reading handle for uuid '{uuid}' took me {stopWatch.ElapsedMilliseconds} ms.");
            // 0 if no attribute value arrived for this lookup.
            return actualRequestedHandle;
        }

        
        private void HandleAttributeValueEvent(AttributeValue attributeValue)
        {
            if (attributeValue.IsForActualConnectionHandle(connectionHandle))
            {
                // Each matching value overwrites the field, so the last one before completion
                // wins.
                actualRequestedHandle = attributeValue.AttributeHandle;
            }
        }
        
        private void ProcedureCompleted(ProcedureCompleted completed)
        {
            if (completed.IsForActualConnectionHandle(connectionHandle))
            {
                Log.Debug($"Setting AttributeClientTCS to completed. {completed.ConnectionHandle}. Result is 0x{completed.Status:x4}");
                // Only the first completion counts, since TrySetResult ignores any later ones.
                AttributeClientTaskCompletionSource?.TrySetResult(completed.Successful);
            }
        }
    }
}
