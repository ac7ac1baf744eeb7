/*
 * Attribute-client event that pairs a characteristic handle with its UUID string.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Event
{
    class InformationFound : HciEvent
    {
        public ushort CharacteristicHandle { get; set; }
        public string UUID { get; set; }

        public override CommandClass GetCommandClass()
        {
            return CommandClass.AttributeClient;
        }
    }
}
