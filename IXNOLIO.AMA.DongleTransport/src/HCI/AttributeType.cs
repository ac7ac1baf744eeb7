/*
 * Attribute operation codes numbered 0x00 through 0x05, covering reads, notifications and
 * indications.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI
{
    internal enum AttributeType
    {
        Read = 0x00,
        Notify = 0x01,
        Indicate = 0x02,
        ReadByType = 0x03,
        ReadBlob = 0x04,
        IndicateRspReq = 0x05,
    }
}
