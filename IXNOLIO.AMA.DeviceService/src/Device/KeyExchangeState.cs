/*
 * Values of IAmaDevice.KeyExchangeState, numbered 0 through 4 in declaration order.
 */
namespace IXNOLIO.AMA.DeviceService.Device
{
    public enum KeyExchangeState
    {
        NotStarted,
        InProgress,
        Refresh,
        Complete,
        Canceled
    }
}
