/*
 * System-class event with no fields; its type alone signals the boot.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Event
{
    class SystemBootEvent : HciEvent
    {
        public override CommandClass GetCommandClass()
        {
            return CommandClass.System;
        }
    }
}
