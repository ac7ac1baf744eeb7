using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using AmaUtils.BLE;
using AmaUtils.Exceptions;
using AMAP;
using IXNOLIO.AMA.Transport;
using IXNOLIO.AMA.Transport.Connection;
using NLog;
using TransportAPI;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using IXNOLIO.AMA.NativeTransport.GATT;
using System.Collections.Generic;

namespace IXNOLIO.AMA.NativeTransport.Connection
{
    /// <summary>
    /// The implementation of the connection in BLE case.
    /// It is build around a BluetoothLEDevice most capsulating the handling for BLE specific services and characteristics. 
    /// </summary>
    internal class BleConnection : IConnection, IAmapTransport
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private static readonly Logger RawDataLog = LogManager.GetLogger("RawData");
        private static int instanceCount = 0;
        private static readonly SemaphoreSlim ServiceAccessSemaphore = new SemaphoreSlim(1, 1);
        private static readonly SemaphoreSlim DeviceAccessSemaphore = new SemaphoreSlim(1, 1);

        private readonly HashSet<ulong> bluetoothAddresses;

        private bool disconnecting = false;
        private IBleService amaService;
        private GattSession gattSession;

        private readonly string[] essentialBondedDevicePorperties = new string[]
        {
            "System.Devices.Aep.Category",
            "System.Devices.Aep.DeviceAddress",
            "System.Devices.Aep.IsConnected",
            "System.Devices.Aep.IsPaired",
            "System.Devices.Aep.IsPresent",
            "System.Devices.Aep.Bluetooth.Le.IsConnectable"
        };

        /// <summary>
        /// Constructor
        /// </summary>
        public BleConnection()
        {
            bluetoothAddresses = new HashSet<ulong>();

            Interlocked.Increment(ref instanceCount);
            Log.Debug($"Currently there are {instanceCount} {nameof(BleConnection)} instances");
        }

        ~BleConnection()
        {
            Interlocked.Decrement(ref instanceCount);
            Log.Debug($"Currently there are {instanceCount} {nameof(BleConnection)} instances");
        }

        /// <summary>
        /// Delegate that is called when the connection is lost.
        /// </summary>
        public IXNOLIO.AMA.Transport.TransportDelegates.ConnectionLostDelegate ConnectionLost { get; set; }

        /// <summary>
        /// Delegate that is called when the connection is re-established.
        /// </summary>
        public IXNOLIO.AMA.Transport.TransportDelegates.ConnectionReEstablishedDelegate ConnectionReEstablished { get; set; }

        /// <summary>
        /// The device ID issued by the AMA Identity Server including the timestamp.
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// Device read-only property from the system stack, uniquely identifies the Bluetooth device.
        /// </summary>
        public string SystemDeviceId
        {
            get
            {
                if (BluetoothLeDevice == null)
                {
                    return string.Empty;
                }
                return BluetoothLeDevice.DeviceInformation?.Id;
            }
        }

        /// <summary>
        /// Delegate that is called when data is received on this connection
        /// </summary>
        public AMAP.AmapDelegates.RawDataDelegate DataDelegate { get; set; }

        /// <summary>
        /// BLE device of this connection
        /// </summary>
        public BluetoothLEDevice BluetoothLeDevice { get; private set; }

        /// <summary>
        /// Flag indicating whether the connection is connected or not.
        /// </summary>
        public bool IsConnected { get; internal set; }

        /// <summary>
        /// Flag inidicating whether device is paired.
        /// </summary>
        public bool IsPaired { get; internal set; }

        /// <summary>
        /// Flag indicationg whether the connection is reconnecting or not.
        /// </summary>
        public bool Reconnecting { get; private set; } = false;

        /// <summary>
        /// Flag to keep track of the last used bluetoothAddress, because Windows BT stack is deleting randomized addresses from devices in Windows' DB.
        /// </summary>
        public ulong LastUsedAddress { get; set; }

        /// <summary>
        /// This holds the time indicating the last activity on this connection.
        /// This time is updated in every touch call.
        /// </summary>
        public DateTime LastActivity { get; set; }

        /// <summary>
        /// Device display name
        /// </summary>
        public string DeviceName { get; private set; }

        /// <summary>
        /// Method to set the last activity to now.
        /// </summary>
        public void Touch()
        {
            LastActivity = DateTime.Now;
        }

        /// <summary>
        /// Method to disconnect this connection.
        /// </summary>
        public async Task<bool> DisconnectAsync()
        {
            // The flag is a plain bool without locking, so it only guards against re-entry on the
            // same flow, not concurrent callers on other threads.
            if (disconnecting)
            {
                Log.Trace($"{this}: Already disconnecting.");
                return false;
            }
            disconnecting = true;
            try
            {
                Log.Info($"{this} Disconnecting");
                //clean up the resources of this connection
                await DisposeAsync();
                Log.Info($"{this} Disconnected");
            }
            catch (Exception e)
            {
                Log.Warn(e, "Could not disconnect cleanly: " + e.Message);
                return false;
            }
            finally
            {
                disconnecting = false;
            }
            return true;
        }

        /// <summary>
        /// Method to connect this connection.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            // Returns false at once when the radio is off; the loop body always returns, so it
            // never repeats.
            while (BtStackStateHolder.State == BtStackState.Off)
            {
                Log.Debug("Radio is OFF, there's no sense in trying to connect! => skip");
                return false;
            }
            // Waits until a running DisconnectAsync or lost-connection cleanup has finished, so a
            // new device is not created while the old one is still being disposed.
            while (disconnecting)
            {
                await Task.Delay(10);
            }
            Log.Info("Connecting to BT device");
            bool connected;
            try
            {
                //connect
                if (BluetoothLeDevice == null)
                {
                    await ConnectBluetoothLeDeviceAsync();
                }
                connected = await AddListenersAsync();
            }
            catch (Exception e)
            {
                // The stack-failure case restarts the radio in the background and cancels the
                // caller, instead of reporting an ordinary failed connect.
                if (e is MomTheBTStackDidItAgainException)
                {
                    Log.Error($"{this}: {e.Message}");
                    _ = Task.Run(async () => HandleBluetoothDesaster());
                    throw new OperationCanceledException();
                }
                if (e is NotConnectedException)
                {
                    Log.Error(e, $"Could not connect to device {this}: {e.Message}");
                    return false;
                }
                // Any other error releases the device and service, so the next attempt starts from
                // a fresh device.
                await DisposeAsync();
                return false;
            }
            Log.Info($"{this} Connected: {connected}");
            // IsConnected follows only the listener result; a device that exists but could not
            // register for indications counts as not connected.
            IsConnected = connected;
            return connected; //so we can combine them
        }

        /// <summary>
        /// Method to send a byte array towards the connection.
        /// </summary>
        /// <param name="rawData"></param>
        /// <returns></returns>
        public async Task SendAsync(byte[] rawData)
        {
            await WriteDataToBleLayerAsync(rawData);
        }

        /// <summary>
        /// Method to check with which BT addresses that have been seen before
        /// on AMA, this connected might have listens.
        /// </summary>
        /// <param name="address"></param>
        public bool HasBluetoothAddress(ulong address)
        {
            return bluetoothAddresses.Contains(address);
        }

        /// <summary>
        /// A method to add new Bluetooth addresses to the list of recently seen
        /// addresses this connection has been seen with.
        /// </summary>
        /// <param name="address"></param>
        public void AddBluetoothAddress(ulong address)
        {
            bluetoothAddresses.Add(address);
            LastUsedAddress = address;
            Touch();
        }

        /// <summary>
        /// Method to persist the connection data
        /// </summary>
        /// <param name="newObjects"></param>
        public async Task UpdateBleObjects(object newObjects)
        {
            await Persist();
        }

        /// <summary>
        /// Method to clean up all allocated ressources
        /// </summary>
        public void Dispose()
        {
            _ = DisposeAsync();
        }

        /// <summary>
        /// Releases the service and the device; DisconnectAsync and a failed ConnectAsync await it.
        /// </summary>
        private async Task DisposeAsync()
        {
            Log.Trace("Disposing services");
            // The service is cleared before the device because it was created from that
            // device's GATT services, and outside the device semaphore, because a service load
            // holds the service semaphore while it waits for the device semaphore.
            await ClearService();

            // Shares the device semaphore with ConnectBluetoothLeDeviceAsync, so the device cannot
            // be disposed while a connect is assigning it.
            await DeviceAccessSemaphore.WaitAsync();
            try
            {
                Log.Trace("Disposing BluetoothLEDevice");
                if (BluetoothLeDevice != null)
                {
                    DisposeUnderlyingBluetoothDevice(BluetoothLeDevice);
                    BluetoothLeDevice = null;
                }
                // Forces a collection so released Windows Runtime Bluetooth objects are finalized
                // promptly.
                GC.Collect();
                Log.Debug($"{this} Disposing finished");
            }
            finally
            {
                DeviceAccessSemaphore.Release();
            }
        }

        /// <summary>
        /// returns a string of this
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"[{DeviceId}, Hash: {GetHashCode()}]";
        }

        /// <summary>
        /// Set the actual Service
        /// </summary>
        /// <param name="service"></param>
        internal void SetAmaService(IBleService service)
        {
            amaService = service;
        }

        /// <summary>
        /// Method to add data change listeners
        /// </summary>
        internal async Task<bool> AddListenersAsync()
        {
            Log.Info($"{this} register for value changes of receiving characteristic...");
            // Loads the service on demand; when the radio is off GetService returns without
            // loading, and the null check below then throws.
            await GetService();
            if (amaService == null)
            {
                throw new ApplicationException("AMA service not found!");
            }

            IBleCharacteristic characteristic = await amaService.GetReceiveCharacteristicAsync();
            if (characteristic == null)
            {
                Log.Error($"Receivecharacteristic (UUID: {AmaCharacteristics.ReceiveGuid}) not found!");
                return false;
            }

            // Indications must be enabled on the device before the handler is attached; if they
            // fail, no handler is added.
            bool interestSet = await characteristic.SetIndicateAsync();
            if (interestSet)
            {
                characteristic.ValueChanged += HandleReceivedData;
                Log.Info($"{this} Registration was successful.");
                return true;
            }
            Log.Error($"Unable to register for value changes in receive characteristic.");
            return false;
        }

        /// <summary>
        /// Method to remove data change listeners
        /// </summary>
        internal async Task<bool> RemoveListenersAsync()
        {
            try
            {
                Log.Info($"{this} unregistering from value changes of receiving characteristic...");

                // When not connected, nothing is unregistered and the call still counts as a
                // success.
                if (!IsConnected)
                {
                    Log.Debug("Not connected. Skipped.");
                    return true;
                }
                if (amaService == null)
                {
                    Log.Debug("Service is null. Skipped.");
                    return true;
                }
                IBleCharacteristic characteristic = await amaService.GetReceiveCharacteristicAsync();
                if (characteristic == null)
                {
                    Log.Debug("Characteristic is null. Skipped.");
                    return true;
                }

                // The handler is removed before indications are stopped, so no value arriving in
                // between reaches DataDelegate.
                characteristic.ValueChanged -= HandleReceivedData;
                await characteristic.StopIndicateAsync();
                Log.Info($"{this} Unregistering from vvalue changes if receiving characteristic was successful.");
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception removing the registered listeners: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Method to enqueue a send data block in the BLE host stack.
        /// </summary>
        private async Task WriteDataToBleLayerAsync(byte[] rawData)
        {
            bool success = false;
            // Sending on a disconnected link triggers a full connect first; a failed connect ends
            // the send with CommunicationException.
            if (!IsConnected)
            {
                bool intendedToConnect = await ConnectAsync();
                if (!intendedToConnect)
                {
                    throw new CommunicationException("Could not connect to Device!");
                }
            }
            await GetService();
            if (amaService != null)
            {
                IBleCharacteristic characteristic = await amaService.GetSendCharacteristicAsync();
                if (characteristic != null)
                {
                    success = await characteristic.WriteDataAsync(rawData);
                }
                else
                {
                    Log.Warn("Could not send message. Sendcharacteristic is not available!");
                }
            }
            else
            {
                Log.Warn("Could not send message. Service is not available!");
            }
            // Every failure path, including a missing service or characteristic, surfaces to the
            // caller as CommunicationException.
            if (!success)
            {
                throw new CommunicationException("Could not write to characteristic!");
            }
        }

        private async Task HandleBluetoothDesaster()
        {
            // The radio restart finishes before the failure is reported, so listeners of the
            // detector see the stack after the restart.
            await BluetoothLeHelper.Context.RestartBluetoothAsync();
            TransportDesasterDetector.GetInstance().TransportDesasterHappened();
        }

        /// <summary>
        /// Method to properly dispose all underlying BluetoothLE host ressources
        /// in order to avoid the known "memory leak" of the host stack.
        /// Don't forget to set to null after calling this
        /// </summary>
        /// <param name="deviceToDispose">Remember to set the reference holding this object to null after calling this.</param>
        private void DisposeUnderlyingBluetoothDevice(BluetoothLEDevice deviceToDispose)
        {
            if (deviceToDispose == null)
            {
                Log.Debug("Device to dispose is null anyway => skip disposing.");
                return;
            }
            // Handlers are removed before Dispose so no status event for this device runs against
            // a disposed object.
            deviceToDispose.ConnectionStatusChanged -= ConnectionStatusChanged;
            deviceToDispose.NameChanged -= DeviceNameChanged;
            deviceToDispose.GattServicesChanged -= GattServicesChanged;
            IsPaired = false;
            IsConnected = false;
            gattSession?.Dispose();
            gattSession = null;
            deviceToDispose.Dispose();
        }

        /// <summary>
        /// Forwards received data to the data delegate
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void HandleReceivedData(object sender, ValueChangedEventArgs args)
        {
            // Throws if no DataDelegate is set; received data is not buffered.
            DataDelegate(args.Data);
        }

        /// <summary>
        /// Method to get the AmaService
        /// </summary>
        private async Task GetService()
        {
            // The loop body always returns, so this acts as a single check that skips loading
            // while the radio is off.
            while (BtStackStateHolder.State == BtStackState.Off)
            {
                Log.Debug($"Radio is OFF, there's no sense in trying to get service! => skip trying to get service.");
                return;
            }
            Log.Trace("Getting AmaService");
            // Static semaphore: service loading and clearing are serialized across all instances,
            // not just this one.
            await ServiceAccessSemaphore.WaitAsync();
            try
            {
                if (amaService == null)
                {
                    await LoadServiceAsync();
                }
            }
            finally
            {
                ServiceAccessSemaphore.Release();
            }
        }

        /// <summary>
        /// Method to clean up the service
        /// </summary>
        private async Task ClearService()
        {
            await ServiceAccessSemaphore.WaitAsync();
            try
            {
                if (amaService != null)
                {
                    amaService.Dispose();
                    amaService = null;
                }
            }
            finally
            {
                ServiceAccessSemaphore.Release();
            }
        }

        /// <summary>
        /// Method to load the AmaService
        /// </summary>
        /// <returns></returns>
        private async Task LoadServiceAsync()
        {
            while (BtStackStateHolder.State == BtStackState.Off)
            {
                Log.Debug($"Radio is OFF, there's no sense in trying to load the services! => skip");
                return;
            }
            if (BluetoothLeDevice == null)
            {
                Log.Debug($"{this}: Reconnecting to load services...");
                // Recreates the device when it has been disposed, for example after a lost
                // connection.
                await ConnectBluetoothLeDeviceAsync();
            }
            GattDeviceServicesResult result;
            Log.Info($"Loading BT AmaService from device with address '{BluetoothLeDevice.BluetoothAddress:x}'");
            // Uncached forces a fresh query to the device instead of using service data stored by
            // Windows.
            BluetoothCacheMode bluetoothCacheMode = BluetoothCacheMode.Uncached;
            result = await BluetoothLeDevice.GetGattServicesForUuidAsync(GuidService.GetInstance().ServiceGuid(), bluetoothCacheMode);
            if (result.Status == GattCommunicationStatus.Success)
            {
                if (result.Services.Count > 0)
                {
                    Log.Info("Found AmaService");
                    amaService = await BleService.CreateAsync(result.Services[0]);
                }
                else
                {
                    Log.Info("Did not find AmaService");
                }
            }
            else
            {
                Log.Info($"{this}: Getting AmaService was not successful, status is '{result.Status}' with ProtocolError '{GattProtocolErrorParser.GetErrorString(result.ProtocolError)}'");

                // Only Unreachable is retried once, after one second; a second Unreachable is
                // treated as a stack failure, which ConnectAsync answers with a radio restart.
                if (result.Status == GattCommunicationStatus.Unreachable)
                {
                    Log.Info("Retrying once to get AmaService...");
                    await Task.Delay(1000);
                    result = await BluetoothLeDevice.GetGattServicesForUuidAsync(GuidService.GetInstance().ServiceGuid(), bluetoothCacheMode);
                    if (result.Status == GattCommunicationStatus.Unreachable)
                    {
                        Log.Warn("The AmaService is still unreachable, will throw exception...");
                        throw new MomTheBTStackDidItAgainException("Could not reach service!");
                    }
                    if (result.Status == GattCommunicationStatus.Success && result.Services.Count > 0)
                    {
                        amaService = await BleService.CreateAsync(result.Services[0]);
                    }
                }

                // Other failures throw only when a protocol error was reported; otherwise
                // amaService stays null and callers handle the missing service.
                if (result.ProtocolError != null)
                {
                    throw new CommunicationException(GattProtocolErrorParser.GetErrorString(result.ProtocolError));
                }
            }
        }

        /// <summary>
        /// Connects to the BluetoothLEDevice and publishes it to the Property, if the attempt was succesful. <br />
        /// Use try finally DisconnectAsync().
        /// </summary>
        private async Task ConnectBluetoothLeDeviceAsync()
        {
            // Static semaphore: only one device connect or dispose runs at a time across all
            // instances.
            await DeviceAccessSemaphore.WaitAsync();
            Stopwatch devAccessSemWatch = new Stopwatch();
            devAccessSemWatch.Start();
            try
            {
                DeviceInformation bondedDeviceInfo = await GetMatchingBondedDeviceInfo();
                if (bondedDeviceInfo == null)
                {
                    // Without a bonded match the last seen address is used directly, which also
                    // covers devices with randomized addresses no longer in the Windows device
                    // list.
                    Log.Info($"No bonded device matching the advertising device. Will connect to the advertising device using its last seen bluetooth address '{LastUsedAddress:X}'.");
                    BluetoothLeDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(LastUsedAddress);
                }
                else
                {
                    Log.Info("The device " + bondedDeviceInfo.Id + " is bonded, will use it for communication.");
                    BluetoothLeDevice = await BluetoothLEDevice.FromIdAsync(bondedDeviceInfo.Id);
                    DeviceName = (string)bondedDeviceInfo.Properties["System.ItemNameDisplay"];
                }
                if (BluetoothLeDevice == null)
                {
                    // FromIdAsync and FromBluetoothAddressAsync can return null, and the code
                    // treats that as access being denied.
                    throw new Exception("Connection error, no permission to access device");
                }
                IsConnected = BluetoothLeDevice.ConnectionStatus == BluetoothConnectionStatus.Connected;
                IsPaired = BluetoothLeDevice.DeviceInformation.Pairing.IsPaired;
                // Must run after IsPaired is set, because the connection is kept alive only for
                // paired devices.
                await SetMaintainConnection();
                AddEventHandlersForDevice();
                bondedDeviceInfo = null;
            }
            finally
            {
                devAccessSemWatch.Stop();
                Log.Debug($"Connecting took {devAccessSemWatch.ElapsedMilliseconds}ms");
                DeviceAccessSemaphore.Release();
            }
        }

        /// <summary>
        /// Iterates over the bonded devices and searches for a match in the BLE's bluethooth address
        /// </summary>
        /// <returns></returns>
        private async Task<DeviceInformation> GetMatchingBondedDeviceInfo()
        {
            // Only the listed properties are requested; DoesAddressMatch and IsConnectable read
            // from this set, so adding a check needs its property added here.
            DeviceInformationCollection bondedDevicesInfos = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true), essentialBondedDevicePorperties);
            Log.Debug($"Found {bondedDevicesInfos.Count} bonded devices");
            DeviceInformation ret = null;
            foreach (DeviceInformation deviceInformation in bondedDevicesInfos)
            {
                Log.Debug("Checking bonded device " + deviceInformation.Name);
                foreach (KeyValuePair<string, object> property in deviceInformation.Properties)
                {
                    Log.Trace("   " + property.Key + " " + property.Value);
                }
                // The first bonded device with a matching address is used; later ones are not
                // checked.
                if (DoesAddressMatch(deviceInformation))
                {
                    bool isConnectable = false;
                    // Polls up to 10 times at one-second intervals, so a matching but
                    // non-connectable device delays the connect by about 10 seconds before
                    // NotConnectedException.
                    for (int retries = 10; retries > 0 && !isConnectable; retries--)
                    {
                        // Read afresh each time, as the enumerated entry does not follow the device.
                        isConnectable = IsConnectable(await DeviceInformation.CreateFromIdAsync(deviceInformation.Id, essentialBondedDevicePorperties, DeviceInformationKind.AssociationEndpoint));
                        if (isConnectable)
                        {
                            break;
                        }
                        await Task.Delay(1000);
                    }
                    if (!isConnectable)
                    {
                        Log.Error("Device " + deviceInformation.Name + " is not connectable in reasonable time.");
                        throw new NotConnectedException();
                    }
                    ret = deviceInformation;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Compares the parameter device's BLUETOOTH address with the last used address
        /// </summary>
        private bool DoesAddressMatch(DeviceInformation deviceInformation)
        {
            // Twelve hex digits, for example 0x0A1B2C3D4E5F becomes "0a1b2c3d4e5f", as the system
            // address "0A:1B:2C:3D:4E:5F" does after the colons are removed.
            string targetBluetoothAddress = $"{LastUsedAddress:x12}";
            string deviceBluetoothAddress = ((string)deviceInformation.Properties["System.Devices.Aep.DeviceAddress"])?.Replace(":", "");
            return string.Equals(targetBluetoothAddress, deviceBluetoothAddress, StringComparison.OrdinalIgnoreCase);
        }

        private async Task SetMaintainConnection()
        {
            if (IsPaired)
            {
                var session = await GattSession.FromDeviceIdAsync(BluetoothLeDevice.BluetoothDeviceId);
                Log.Trace($"Actual {nameof(session.SessionStatus)} is '{session.SessionStatus}'.");
                // Asks Windows to keep the link open while this session object exists.
                session.MaintainConnection = true;
                gattSession = session;
            }
        }

        /// <summary>
        /// Checks whether a device is, or can become a connectable device 
        /// </summary>
        /// <param name="deviceInformation"></param>
        /// <returns>true, if device is connectable</returns>
        private bool IsConnectable(DeviceInformation deviceInformation)
        {
            // A bonded entry without a name is treated as not connectable yet.
            if (string.IsNullOrEmpty(deviceInformation.Name))
            {
                return false;
            }

            // Either flag is enough; a missing property casts to null and counts as false.
            return (bool?)deviceInformation.Properties["System.Devices.Aep.Bluetooth.Le.IsConnectable"] == true |
                   (bool?)deviceInformation.Properties["System.Devices.Aep.IsConnected"] == true;
        }

        /// <summary>
        /// Add event handlers that track changes in the Bluetooth connection and the device's availability.
        /// </summary>
        private void AddEventHandlersForDevice()
        {
            BluetoothLeDevice.ConnectionStatusChanged += ConnectionStatusChanged;
            BluetoothLeDevice.NameChanged += DeviceNameChanged;
            BluetoothLeDevice.GattServicesChanged += GattServicesChanged;
        }

        private void DeviceNameChanged(BluetoothLEDevice sender, object args)
        {
            // Reads the current device rather than the sender, which assumes the event comes from
            // the device this connection holds.
            DeviceName = BluetoothLeDevice.Name;
            Log.Debug($"{this} Name changed to {DeviceName}");
        }

        /// <summary>
        /// Method to receive connection state changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private async void ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            bool oldIsConnected = IsConnected;
            // A disposed device counts as disconnected.
            IsConnected = BluetoothLeDevice != null && BluetoothLeDevice.ConnectionStatus is BluetoothConnectionStatus.Connected;
            // Only real transitions are handled, so repeated events with the same status do not
            // fire the delegates twice.
            if (oldIsConnected == IsConnected)
            {
                Log.Trace($"No change in connectionstate, is still {IsConnected}");
                return;
            }
            Log.Info($"{this} Connection state changed to {IsConnected}");

            //we have to clean up when we get disconnected (as the device will kill this)
            if (!IsConnected)
            {
                // Marks the cleanup so ConnectAsync waits and DisconnectAsync returns early until
                // the device is released.
                disconnecting = true;
                try
                {
                    //invoke the connection lost delegate
                    ConnectionLost?.Invoke();
                    await ClearService();

                    DisposeUnderlyingBluetoothDevice(BluetoothLeDevice);
                    BluetoothLeDevice = null;
                }
                finally
                {
                    disconnecting = false;
                }
            }
            else
            {
                ConnectionReEstablished?.Invoke();
            }
        }

        private void GattServicesChanged(BluetoothLEDevice sender, object args)
        {
            Log.Debug("Services for device " + sender.DeviceId + " changed.");
        }

        /// <summary>
        /// Method to save the last seen address to a file
        /// </summary>
        private async Task Persist()
        {
            // The file is stored next to the executing assembly, so that folder must be writable.
            string executingAssemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string path = executingAssemblyDir + @"\amaConnection.dat";
            // The file is deleted and rewritten each time, keeping only the latest device ID and
            // address.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            Log.Debug($"Persisting connection for device [{DeviceId}] with address '{LastUsedAddress}'...");
            using (var writer = new StreamWriter(path))
            {
                await writer.WriteLineAsync(DeviceId);
                // The address is written in decimal on the second line, below the device ID.
                writer.WriteLine(LastUsedAddress);
                Log.Debug($"Connection successfully persisted.");
            }
        }
    }
}
