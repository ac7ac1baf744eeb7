/*
 * Advertisement packet kinds with explicit values spaced by two, starting at zero.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI
{
    internal enum AdvPacketType
    {
        ConnectableAdv = 0x0,
        NonConnectableAdv = 0x2,
        ScanResponse = 0x4,
        DiscoverableAdv = 0x6
    }
}
