/*
 * Compile-time switches and tuning numbers (signal and percentage thresholds, RSSI sample counts,
 * queue length, timeouts) read elsewhere; as const values they are copied into every caller at
 * compile time, so changing one means rebuilding those callers.
 */
namespace IXNOLIO.AMA.DeviceService
{
    class Options
    {
       public const bool DISCONNECT_AFTER_SCAN = true;
       public const bool REGISTER_LISTENERS_ON_SCAN = false;
       public const bool SEND_MACHINENAME_ON_PAIR = false;
       public const bool CHECK_LICENSE = false;
       public const int  NUMBER_OF_INITIAL_RSSI_VALUES = 10;
       public const double  PERCENTAGE_OF_INITIAL_VALUES_SCRAPPED = 30;
       public const int LENGTH_OF_DENOISE_QUEUE = 7;
       public const double PERCENTAGE_THRESHOLD = 10;
       public const double SIGNAL_THRESHOLD = 75;
       public const int TIMEOUT_SCAN_SESSIONS = 3;
       public const int TIMEOUT_LOGIN_PROCESS = 60;
       public const int TIMEOUT_ACTIVE_LOGGED_IN = 5;
    }
}
