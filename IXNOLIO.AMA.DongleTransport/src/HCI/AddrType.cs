/*
 * Names the two address kinds a device can use: public or random.
 */
using System;

namespace IXNOLIO.AMA.DongleTransport.HCI
{
    public enum AddrType
    {
        Public,
        Random
    }
}
