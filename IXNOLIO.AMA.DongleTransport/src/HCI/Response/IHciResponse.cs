/*
 * Responses pair a settable numeric Result with the command class and method code.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Response
{
    internal interface IHciResponse
    {
        uint Result { get; set; }

        CommandClass GetCommandClass();

        ushort GetMethodCode();
    }
}
