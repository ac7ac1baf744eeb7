/*
 * Signature for GATT characteristic value-changed events, using the platform's event arguments.
 */
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace IXNOLIO.AMA.NativeTransport.GATT
{
    public delegate void ValueChangedEventHandler(object sender, ValueChangedEventArgs e);
}
