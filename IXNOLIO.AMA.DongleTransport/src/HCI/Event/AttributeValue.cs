namespace IXNOLIO.AMA.DongleTransport.HCI.Event
{
    /// <summary>
    /// Attribute value from a remote device; PayloadLength is the length byte that comes before
    /// the payload.
    /// </summary>
    class AttributeValue : HciEvent
    {
        public ushort AttributeHandle { get; set; }
        public AttributeType AttributeType { get; set; }
        public ushort PayloadLength { get; set; }
        public byte[] Payload { get; set; }

        public override CommandClass GetCommandClass()
        {
            return CommandClass.AttributeClient;
        }
    }
}
