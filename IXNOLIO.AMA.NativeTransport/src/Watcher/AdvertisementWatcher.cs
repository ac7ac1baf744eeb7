/*
 * Serves as the base for the Bluetooth LE advertisement watchers. It owns one native
 * BluetoothLEAdvertisementWatcher, lets the subclass add its filter in ConfigureWatcher, and
 * passes each received advertisement through a fixed pipeline. An advertisement is dropped if it
 * is non-connectable undirected, weaker than the signal threshold, or rejected by the subclass
 * Filter. Otherwise the subclass turns it into an AmaAdvertisement, which may be logged and then
 * goes to Handler. A stop caused by an unavailable radio raises TransportDisabled, and the radio
 * turning on again restarts a watcher that still has a handler.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Radios;
using AmaUtils;
using IXNOLIO.AMA.NativeTransport.Advertisements;
using IXNOLIO.AMA.NativeTransport.Handler;
using IXNOLIO.AMA.Transport;
using NLog;

namespace IXNOLIO.AMA.NativeTransport.Watcher
{
    [ExcludeFromCoverage]
    internal abstract partial class AdvertisementWatcher : IAdvertisementWatcher
    {
        private static readonly Logger Log;
        private static readonly Logger AdvertisementLog;
        /// <summary>
        /// Read once per process from the logAdvertisements app setting; a missing setting converts
        /// to false.
        /// </summary>
        private static readonly bool ShouldLog;

        protected readonly BluetoothLEAdvertisementWatcher Watcher;
        /// <summary>
        /// Compared against RawSignalStrengthInDBm and set only in the constructor.
        /// </summary>
        private double signalThreshold;

        static AdvertisementWatcher()
        {
            Log = LogManager.GetCurrentClassLogger();
            AdvertisementLog = LogManager.GetLogger("Advertisements");

            ShouldLog = Convert.ToBoolean(ConfigurationManager.AppSettings["logAdvertisements"]);

            Log.Debug("Logging advertisements is turned " + (ShouldLog ? "ON" : "OFF"));
        }

        protected AdvertisementWatcher()
        {
            #region Set signal threshold

            signalThreshold = Options.SIGNAL_THRESHOLD;
            try
            {
                string thresholdConfig = ConfigurationManager.AppSettings["signalThreshold"];
                // A missing or invalid setting throws into the catch below and keeps the default
                // of -90.
                signalThreshold = int.Parse(thresholdConfig);

                Log.Info($"Signalthreshold value is {signalThreshold} dBm");
            }
            catch (Exception ex)
            {
                Log.Debug("Could not parse signal-threshold-value: " + ex.Message);
            }

            #endregion Set signal threshold

            // The Active mode set here is overwritten on each Start by the ScanningMode property.
            Watcher = new BluetoothLEAdvertisementWatcher {ScanningMode = BluetoothLEScanningMode.Active};

            // A virtual call from the base constructor, so the override runs before any
            // constructor body of the subclass.
            ConfigureWatcher();
            WatchRadioAsync();
        }

        public IAdvertisementHandler Handler { get; set; }
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public TransportDelegates.TransportDisabledDelegate TransportDisabled { get; set; }

        public void Start()
        {
            // Returning on an already started watcher keeps Received and Stopped from being hooked
            // twice by repeated Start calls.
            if (Watcher == null || Watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
            {
                return;
            }

            Watcher.ScanningMode = ScanningMode;
            Log.Debug($"Starting {GetType().FullName} with scanning mode {ScanningMode}");

            // These handlers are added on every Start; Stop removes them again.
            Watcher.Received += WatcherOnReceived;
            Watcher.Stopped += WatcherStopped;
            Watcher.Start();
        }

        protected abstract void ConfigureWatcher();
        /// <summary>
        /// Converts the pattern with ToByteArray and reverses the byte order before matching it at
        /// offset within sections of type dataType. Insert(0) puts the newest pattern at the front
        /// of the filter's list.
        /// </summary>
        protected void WatchFor(string pattern, byte dataType, short offset)
        {
            byte[] bytes = pattern.ToByteArray();
            Array.Reverse(bytes);
            var  buffer = bytes.AsBuffer();
            BluetoothLEAdvertisementBytePattern bytePattern = new BluetoothLEAdvertisementBytePattern(dataType, offset, buffer);
            Watcher.AdvertisementFilter.BytePatterns.Insert(0, bytePattern);
        }

        private void WatcherStopped(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            // A null args falls through to the else branch and is logged with an empty error. Only
            // RadioNotAvailable raises TransportDisabled; other errors are only logged.
            if (args != null && args.Error == BluetoothError.Success)
            {
                Log.Debug($"{GetType().Name} has been successfully stopped.");
            }
            else
            {
                Log.Info($"{GetType().Name} has been stopped or aborted due to '{args?.Error}'");
                if (args != null && args.Error == BluetoothError.RadioNotAvailable)
                {
                    TransportDisabled?.Invoke();
                }
            }
        }

        private void WatcherOnReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            // The cheapest checks run first, so the subclass Filter and CreateAdvertisement see
            // only connectable advertisements at or above the threshold.
            if (args.AdvertisementType == BluetoothLEAdvertisementType.NonConnectableUndirected)
            {
                return;
            }

            // RSSI values are negative, so with the threshold of -90, -60 dBm passes and -95 dBm
            // is dropped.
            if (args.RawSignalStrengthInDBm < signalThreshold)
            {
                return;
            }

            if (!Filter(args))
            {
                return;
            }

            var advertisement = CreateAdvertisement(args);

            LogAdvertisementEvent(args, advertisement);

            // Read once, as Stop may set Handler to null while an advertisement is delivered.
            var handler = Handler;
            if (advertisement != null && handler != null && handler.Supports(advertisement))
            {
                // The returned task is not awaited, so this callback does not wait for handling.
                // When Handler is a ChainHandler, its per-device guard keeps overlapping
                // advertisements of one device apart.
                handler.HandleAsync(advertisement);
            }
        }

        private static void LogAdvertisementEvent(BluetoothLEAdvertisementReceivedEventArgs eventArgs, AmaAdvertisement amaAdvertisement)
        {
            if (!ShouldLog)
            {
                return;
            }

            var type = eventArgs.AdvertisementType;

            var rssi = eventArgs.RawSignalStrengthInDBm;

            var manufacturerName = "Unkown";
            // A null advertisement (one the watcher did not turn into an AMA advertisement) is
            // logged without type and device id.
            var advertisementTypeString = amaAdvertisement?.GetType().Name;
            // Only the first manufacturer data entry names the manufacturer; without any entry,
            // the name keeps its default.
            if (eventArgs.Advertisement.ManufacturerData.Count > 0)
            {
                var md = eventArgs.Advertisement.ManufacturerData[0];
                manufacturerName = CompanyIdentifiers.GetCompany(md.CompanyId);
            }

            var dataSections = "";
            // Compared by type name, so renaming these advertisement classes silently stops the
            // data dump. Each section adds its type byte followed by its data bytes; for example,
            // a section of type 0x01 with data 06 adds bytes 01 06 before all bytes are passed to
            // ToHex.
            if (advertisementTypeString == "IosBackgroundAdvertisement" || advertisementTypeString == "KeepAliveAdvertisement")
            {
                IEnumerable<byte> data = new byte[0];
                foreach (var section in eventArgs.Advertisement.DataSections)
                {
                    data = data.Concat(new[] { section.DataType });
                    if (section.Data != null)
                    {
                        data = data.Concat(section.Data.ToArray());
                    }
                }
                dataSections = data.ToArray().ToHex();
            }

            // The Bluetooth address is formatted as lowercase hex.
            AdvertisementLog.Trace($"{type} / {advertisementTypeString}" +
                              $"  AMA-Id: {amaAdvertisement?.DeviceId} BT-Adr: {eventArgs.BluetoothAddress:x} " +
                              $"RSSI: {rssi} Srv-Count: {eventArgs.Advertisement.ServiceUuids.Count} Man+Count: {eventArgs.Advertisement.ManufacturerData.Count} " +
                              $"Manufacturer {manufacturerName} DataSections: {dataSections}");
        }

        protected abstract bool Filter(BluetoothLEAdvertisementReceivedEventArgs args);
        protected abstract AmaAdvertisement CreateAdvertisement(BluetoothLEAdvertisementReceivedEventArgs bleAdvertisement);

        /// <summary>
        /// Not awaited by the constructor; hooks RadioStateChanged once the radio is known.
        /// </summary>
        private async Task WatchRadioAsync()
        {
            var adapter = await BluetoothAdapter.GetDefaultAsync();
            var radio = await adapter.GetRadioAsync();
            radio.StateChanged += RadioStateChanged;
        }

        /// <summary>
        /// A watcher the radio aborted still has its handler (its owner clears it when stopping
        /// it); it is stopped, which unhooks what Start hooked, and started again.
        /// </summary>
        private void RadioStateChanged(Radio sender, object args)
        {
            // Fires on every radio state change, but only a switch to On with a handler still
            // assigned triggers the restart.
            if (sender.State == RadioState.On && Handler != null)
            {
                Stop();
                Start();
            }
        }
    }
}
