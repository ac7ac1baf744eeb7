/*
 * Discovery modes valued 0 through 2: limited, generic and observation.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Command
{
    internal enum DiscoverMode
    {
        Limited = 0x00,
        Generic = 0x01,
        Observation = 0x02
    }
}
