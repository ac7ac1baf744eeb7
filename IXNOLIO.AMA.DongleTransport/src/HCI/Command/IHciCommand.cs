/*
 * Commands reduce to one call that yields their full encoded packet bytes.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Command
{
    public interface IHciCommand
    {
        byte[] GetEncodedPacket();
    }
}
