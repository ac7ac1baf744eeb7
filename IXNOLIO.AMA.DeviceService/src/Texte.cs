/*
 * Builds the status and prompt texts sent to the status pipe from localized entries in
 * Properties.strings, so the text follows the resource culture. Waiting and NowVisible put the
 * computer name into their format string, and ConnectingTo, SecurityCode and Unpairing put in the
 * argument given. The other methods return the resource text unchanged.
 */
namespace IXNOLIO.AMA.DeviceService
{
    class Texte
    {
        public static string Waiting()
        {
            return string.Format(Properties.strings.waiting, System.Environment.MachineName);
        }

        public static string StartingService()
        {
            return Properties.strings.starting;
        }

        public static string LoginFailed()
        {
            return Properties.strings.loginFailed;
        }

        public static string ConnectingTo(string target)
        {
            // A null or empty target is replaced by a fixed default name, so the placeholder is
            // never left blank.
            return string.Format(Properties.strings.connectingTo, string.IsNullOrEmpty(target) ? "AirID VIRTUAL" : target);
        }

        public static string SecurityCode(string code)
        {
            return string.Format(Properties.strings.securityCode, code);
        }

        public static string Unpairing(string target)
        {
            // Same fallback as ConnectingTo; BleService passes the paired device id, which is null
            // when no device is paired.
            return string.Format(Properties.strings.unpairing, string.IsNullOrEmpty(target) ? "AirID VIRTUAL" : target);
        }

        public static string PairingComplete()
        {
            return Properties.strings.pairingComplete;
        }

        public static string RetrievingCert()
        {
            return Properties.strings.retrievingCert;
        }

        public static string WaitForBluetooth()
        {
            return Properties.strings.waitForBluetooth;
        }

        public static string BluetoothStartupFailed()
        {
            return Properties.strings.bluetoothStartupFailed;
        }

        public static string BleNotSupported()
        {
            return Properties.strings.bleNotSupported;
        }

        public static string NowVisible()
        {
            return string.Format(Properties.strings.nowVisible, System.Environment.MachineName);
        }

        public static string NoLicense()
        {
            return Properties.strings.noLicense;
        }

        public static string AuthenticationRequired()
        {
            return Properties.strings.authenticationRequired;
        }
    }
}
