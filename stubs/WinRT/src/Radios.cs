// Stand-in for the Windows radio API (Windows.Devices.Radios): the Bluetooth radio of the PC's adapter.
using Windows.Foundation;
using WinRT;

namespace Windows.Devices.Radios
{
    public enum RadioState
    {
        On = 1,
        Off = 2
    }

    public enum RadioAccessStatus
    {
        Allowed = 1
    }

    /// <summary>
    /// The adapter's radio; it starts switched on. Switching it off aborts the running
    /// advertisement watchers and takes the links down, as the real stack does.
    /// </summary>
    public sealed class Radio
    {
        internal Radio()
        {
        }

        public event TypedEventHandler<Radio, object> StateChanged;

        public RadioState State { get; private set; } = RadioState.On;

        public IAsyncOperation<RadioAccessStatus> SetStateAsync(RadioState value)
        {
            if (State != value)
            {
                State = value;
                if (value != RadioState.On)
                {
                    BluetoothLEStack.AbortWatchers();
                }

                StateChanged?.Invoke(this, null);
            }

            return AsyncOperation.FromResult(RadioAccessStatus.Allowed);
        }
    }
}
