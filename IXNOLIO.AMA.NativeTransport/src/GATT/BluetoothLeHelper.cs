/*
 * Keeps the default Bluetooth radio switched on by power-cycling it whenever it leaves the On
 * state, and reports platform and adapter capabilities. The single shared instance looks up the
 * adapter and radio and subscribes to state changes. The handler calls the restart method, which
 * switches the radio off, waits 500 ms, switches it on, and mirrors each step in
 * BtStackStateHolder.
 */
using System;
using System.Threading.Tasks;
using AmaUtils;
using IXNOLIO.AMA.NativeTransport.Connection;
using Windows.Devices.Bluetooth;
using Windows.Devices.Radios;
using Windows.Foundation.Metadata;
using NLog;


namespace IXNOLIO.AMA.NativeTransport.GATT
{
    /** A helper class to check BLE support and try to restart bluetooth if something goes wrong. */
    [ExcludeFromCoverage]
    public class BluetoothLeHelper
    {
        private static readonly Logger Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null until the first read of IsBluetoothLESupported, then holds the cached result so
        /// ApiInformation is queried only once.
        /// </summary>
        private static bool? isBluetoothLESupported;

        public static BluetoothLeHelper Context { get; } = new BluetoothLeHelper();

        private BluetoothAdapter adapter;
        private Radio radio;
        private bool restarting = false;

        private BluetoothLeHelper()
        {
            // Init is started but not awaited, so adapter and radio stay null until both lookups
            // finish; until then the role properties report false and RestartBluetoothAsync
            // returns early.
            Init();
        }

        public static bool IsBluetoothLESupported
        {
            get
            {
                if (isBluetoothLESupported == null)
                    isBluetoothLESupported =
                        ApiInformation.IsApiContractPresent(
                            "Windows.Foundation.UniversalApiContract",
                            4);
                return isBluetoothLESupported.Value;
            }
        }

        #region specific BLE features
        public bool IsPeripheralRoleSupported => adapter?.IsPeripheralRoleSupported ?? false;
        public bool IsCentralRoleSupported => adapter?.IsCentralRoleSupported ?? false;
        public bool IsLowEnergySupported => adapter?.IsLowEnergySupported ?? false;
        #endregion

        /** Uses the off/on feature of the radio-object to try to restart the bluetooth stack. */
        public async Task RestartBluetoothAsync()
        {
            if ( radio == null )
            {
                Log.Debug("No BT-radio available for restart => skip");
                return;
            }
            // Guards against re-entry: switching the radio off below raises StateChanged, whose
            // handler calls back here and returns at this check instead of starting a second
            // cycle.
            if ( restarting ) return;
            restarting = true;
            try
            {
                if ( radio.State == RadioState.On )
                { // Wait until it really goes off:
                    Log.Debug("Turning BT-radio OFF");
                    BtStackStateHolder.State = BtStackState.Off;
                    await radio.SetStateAsync(RadioState.Off);
                    Log.Debug($"BT-radio is {radio.State}");
                    // Wait a while:
                    await Task.Delay(500);
                }
                // Checked again rather than using else, so a radio that was On goes off then on in
                // one call, while one already Off is only switched on.
                if ( radio.State == RadioState.Off )
                {
                    Log.Debug("Turning BT-radio ON");
                    await radio.SetStateAsync(RadioState.On);
                    BtStackStateHolder.State = BtStackState.On;
                    Log.Debug($"BT-radio is {radio.State}");
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the finally block clears the flag so later restarts
                // can still run.
                Log.Warn("Failed to turn on Radio: " + ex.Message);
            }
            finally
            {
                restarting = false;
            }
        }

        private async void RadioStateChanged(Radio sender, object args)
        {
            // Any state other than On, including one set outside this class, starts a restart
            // attempt.
            if ( sender.State != RadioState.On )
            {
                await RestartBluetoothAsync();
            }
        }

        private async Task Init()
        {
            adapter = await BluetoothAdapter.GetDefaultAsync();
            radio = await adapter.GetRadioAsync();
            radio.StateChanged += RadioStateChanged;
        }
    }
}
