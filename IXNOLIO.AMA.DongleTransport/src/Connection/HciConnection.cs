/*
 * Manages one BLE connection made through the dongle and carries AMAP data over it. ConnectAsync
 * sends ConnectDirect for LastUsedAddress and waits for a connection event carrying the new
 * handle. It then builds an HciBleService for that handle, enables indications on the receive
 * characteristic and subscribes OnDataReceived, which passes values for this handle to
 * DataDelegate. DisconnectAsync reverses this: it stops indications, sends Disconnect and waits
 * for the matching DisconnectedEvent. Both waits use TaskCompletionSources completed by
 * HandleConnectionEvent, and the disconnecting flag holds ConnectAsync back until a disconnect has
 * finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using IXNOLIO.AMA.DongleTransport.ComPort;
using IXNOLIO.AMA.DongleTransport.GATT;
using IXNOLIO.AMA.DongleTransport.HCI.Command;
using IXNOLIO.AMA.DongleTransport.HCI.Event;
using IXNOLIO.AMA.Transport.Connection;
using static IXNOLIO.AMA.Transport.TransportDelegates;
using AMAP;
using AmaUtils;
using NLog;


namespace IXNOLIO.AMA.DongleTransport.Connection
{
    public class HciConnection : IConnection, IAmapTransport
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Every address ever added for this device is kept here. Duplicates are ignored, and
        /// LastUsedAddress holds the most recent one.
        /// </summary>
        private readonly HashSet<ulong> bluetoothAddresses;
        private bool disconnecting;
        /// <summary>
        /// True once indications were enabled and OnDataReceived subscribed. ConnectAsync uses it
        /// to tear the previous listener down first.
        /// </summary>
        private bool listenerAdded;
        private HciBleService amaService;

        public HciConnection()
        {
            disconnecting = false;

            bluetoothAddresses = new HashSet<ulong>();
            // Both events go to HandleConnectionEvent, which tells them apart by type.
            EventDispatcher.GetInstance().ConnectionEventReceived += HandleConnectionEvent;
            EventDispatcher.GetInstance().DisconnectReceived += HandleConnectionEvent;
        }

        ~HciConnection()
        {
            EventDispatcher.GetInstance().ConnectionEventReceived -= HandleConnectionEvent;
            EventDispatcher.GetInstance().DisconnectReceived -= HandleConnectionEvent;
        }
        
        public ConnectionLostDelegate ConnectionLost { get; set; }

        public ConnectionReEstablishedDelegate ConnectionReEstablished { get; set; }

        public AmapDelegates.RawDataDelegate DataDelegate { get; set; }
        
        public string DeviceId { get; set; }
        
        public TaskCompletionSource<ushort> ConnectionTaskCompletionSource { get; set; }
        
        public TaskCompletionSource<bool> DisconnectionTaskCompletionSource { get; set; }
        
        
        public string SystemDeviceId => DeviceId;
        
        public bool Reconnecting { get; }
        
        public ulong LastUsedAddress { get; set; }
        
        public DateTime LastActivity { get; set; }
        
        public ushort ConnectionHandle { get; private set; }

            
        public void Touch()
        {
            LastActivity = DateTime.Now;
        }

        public void AddBluetoothAddress(ulong address)
        {
            LastUsedAddress = address;
            bluetoothAddresses.Add(address);
        }

        public async Task<bool> ConnectAsync()
        {
            Log.Debug($"Connecting to {LastUsedAddress}...");
            // Polls every 10 ms until the finally block of DisconnectAsync clears the flag; there
            // is no limit on this wait.
            while (disconnecting)
            {
                await Task.Delay(10);
            }

            if (listenerAdded)
            {
                await RemoveListenerAsync();
            }
            
            // Whatever TimeoutAfter throws after 2000 ms is not caught here, so a failed connect
            // leaves ConnectAsync before amaService is replaced.
            await InternalConnectAsync();

            // A new service is built for each connection because it looks up and caches
            // characteristic handles for one connection handle.
            amaService = new HciBleService(ConnectionHandle);
            return await AddListenerAsync();
        }

        public async Task<bool> DisconnectAsync()
        {
            try
            {
                disconnecting = true;
                // Indications are stopped and OnDataReceived detached before the link is taken
                // down.
                await RemoveListenerAsync();

                // The source is created before the command is sent, so a DisconnectedEvent that
                // arrives at once still finds it.
                DisconnectionTaskCompletionSource = new TaskCompletionSource<bool>();
                var disconnectCommand = new Disconnect { ConnectionHandle = ConnectionHandle };
                Log.Debug($"DisconnectCommand send: {disconnectCommand}");
                ComDataService.SendCommand(disconnectCommand);
                // Completes when HandleConnectionEvent sees a DisconnectedEvent for this handle.
                // After 2000 ms the timeout is caught below and false is returned.
                return await DisconnectionTaskCompletionSource.Task.TimeoutAfter(2000);
            }
            catch (TimeoutException)
            {
                Log.Trace("StopNotify timed out. Seems the connection is lost anayway...");
                return false;
            }
            finally
            {
                disconnecting = false;
            }
        }

        /// <summary>
        /// async void: callers cannot await the disconnect, and the unsubscribes run only after it
        /// completes; a failed disconnect is logged, so it neither escapes nor skips them.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                await DisconnectAsync();
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not disconnect: " + e.Message);
            }

            EventDispatcher.GetInstance().ConnectionEventReceived -= HandleConnectionEvent;
            EventDispatcher.GetInstance().DisconnectReceived -= HandleConnectionEvent;
        }

        public bool HasBluetoothAddress(ulong address)
        {
            return bluetoothAddresses.Contains(address);
        }

        public async Task SendAsync(byte[] data)
        {
            // Before the first connect there is no service, and the data is dropped silently.
            if (amaService == null)
            {
                return;
            }
            
            // The first call looks up the send handle over the link; later calls reuse the cached
            // characteristic.
            var sendChar = await amaService.GetSendCharacteristicAsync();
            sendChar.WriteData(data);
        }
        
        public async Task UpdateBleObjects(object newObjects)
        {
            Log.Info("Updating BLE data...");
            // Only another HciConnection supplies new objects. Its handle is taken over, and any
            // other type is ignored.
            if (newObjects is HciConnection newHciConnection)
            {
                ConnectionHandle = newHciConnection.ConnectionHandle;
                amaService = new HciBleService(ConnectionHandle);

                // Whether the listener was added is not reported to the caller.
                await AddListenerAsync();
            }
        }

        
        internal async Task InternalConnectAsync()
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            
            // The source is created before ConnectDirect goes out, for the same reason as in
            // DisconnectAsync: the event may arrive before the await starts.
            ConnectionTaskCompletionSource = new TaskCompletionSource<ushort>();
            var connectCommand = new ConnectDirect
            {
                BluetoothAddress = LastUsedAddressAsBytes(),
                MinConnectionInterval = 9,
                MaxConnectionInterval = 12
            };

            Log.Debug($"ConnectCommand send: {connectCommand}");
            ComDataService.SendCommand(connectCommand);
            ConnectionHandle = await ConnectionTaskCompletionSource.Task.TimeoutAfter(2000);

            stopWatch.Stop();
            Log.Debug($"Connecting to '{LastUsedAddress}' with resulting connection handle 0x{ConnectionHandle:x4} took me {stopWatch.ElapsedMilliseconds} ms.");
        }

        private async Task<bool> AddListenerAsync()
        {
            var receiveChar = await amaService.GetReceiveCharacteristicAsync();
            if (receiveChar == null)
            {
                Log.Warn("Receive characteristic is null, cannot add listener!");
                return false;
            }

            var addListenerSuccess = await receiveChar.StartIndicateAsync();
            if (addListenerSuccess)
            {
                // Subscribed only when indications were enabled; removed first, so a handler still
                // subscribed from an earlier add is not subscribed twice.
                EventDispatcher.GetInstance().DataReceived -= OnDataReceived;
                EventDispatcher.GetInstance().DataReceived += OnDataReceived;
                Log.Info("Successfully added listener to receive characteristic.");
                listenerAdded = true;
            }
            else
            {
                Log.Warn("Could not add listener to receive characteristic!");
                listenerAdded = false;
            }

            return addListenerSuccess;
        }

        private async Task RemoveListenerAsync()
        {
            Log.Debug("Removing listeners...");

            // With no service there is nothing to stop, so the listener counts as removed.
            if (amaService == null)
            {
                Log.Info("Service is null, no need to remove listener!");
                listenerAdded = false;
                return;
            }
            
            var receiveChar = await amaService.GetReceiveCharacteristicAsync();
            if (receiveChar == null)
            {
                Log.Info("Receive characteristic is null, no need to remove listener!");
                listenerAdded = false;
                return;
            }

            // A failed stop leaves listenerAdded true and OnDataReceived subscribed, so the next
            // ConnectAsync tries to remove it again.
            var removeListenerSuccess = await receiveChar.StopIndicateAsync();
            if (removeListenerSuccess)
            {
                EventDispatcher.GetInstance().DataReceived -= OnDataReceived;
                Log.Info("Successfully removed listener from receive characteristic.");
                listenerAdded = false;
            }
            else
            {
                Log.Warn("Could not remove listener from receive characteristic!");
            }
        }
    
        private byte[] LastUsedAddressAsBytes()
        {
            // BitConverter gives eight bytes in machine order, and the first six are kept as the
            // address. On a little-endian machine, 0x0000AABBCCDDEEFF yields FF EE DD CC BB AA.
            return BitConverter.GetBytes(LastUsedAddress).SubArray(0, 6);
        }
        
        
        private void HandleConnectionEvent(ConnectionEvent connectionEvent)
        {
            Log.Debug($"ConnectionEvent received: {connectionEvent}");
            
            // Every instance receives every event. A DisconnectedEvent counts only when it matches
            // this handle, while any other connection event completes a pending connect with its
            // own handle. Once a source is complete, TrySetResult ignores further events.
            switch (connectionEvent)
            {
                case DisconnectedEvent _:
                {
                    if (connectionEvent.ConnectionHandle == ConnectionHandle)
                    {
                        Log.Debug("Setting DisonnectionEventTCS to completed.");
                        DisconnectionTaskCompletionSource?.TrySetResult(true);
                    }

                    break;
                }
                
               default:
                    Log.Debug("Setting ConnectionEventTCS to completed.");
                    ConnectionTaskCompletionSource?.TrySetResult(connectionEvent.ConnectionHandle);
                    break;
            }
        }

        private void OnDataReceived(AttributeValue attributeValue)
        {
            // The dispatcher delivers data for all connections; only values for this handle reach
            // DataDelegate.
            if (attributeValue.IsForActualConnectionHandle(ConnectionHandle))
            {
                DataDelegate?.Invoke(attributeValue.Payload);
            }
        }
    }
}
