/*
 * Delegate type for raw message events, using the sender-plus-event-args pattern.
 */
namespace AMAP.Transport
{
    public delegate void RawMessagEventHandler(object sender, RawMessageEventArgs e);
}
