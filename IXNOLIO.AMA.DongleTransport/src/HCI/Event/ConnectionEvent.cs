/*
 * Carries the parameters of an established link as decoded fields and renders them for logging,
 * converting raw units to milliseconds in ToString.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Event
{
    class ConnectionEvent : HciEvent
    {
        public ushort Flags { get; set; }
        public string BluetoothAddress { get; set; }
        public AddrType AddressType { get; set; }
        public ushort ConnectionInterval { get; set; }
        public ushort Timeout { get; set; }
        public ushort SlaveLatency { get; set; }
        public ushort Bonding { get; set; }
        

        public override CommandClass GetCommandClass()
        {
            return CommandClass.Connection;
        }
	    /// <summary>
	    /// Interval counts 1.25 ms steps and Timeout counts 10 ms steps, so an interval of 24
	    /// prints 30ms and a timeout of 100 prints 1000ms.
	    /// </summary>
	    public override string ToString()
	    {
            return $"[BluetoothAddress: {BluetoothAddress}, AddressType {AddressType}, Flags: 0x{Flags:x2}, ConnectionInterval {ConnectionInterval * 1.25}ms, Timeout: {Timeout * 10}ms, SlaveLatency: {SlaveLatency}, Bonding: 0x{Bonding:x2} ]";
	    }
    }
}
