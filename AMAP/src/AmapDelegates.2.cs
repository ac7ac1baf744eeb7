namespace AMAP
{
    /// <summary>
    /// Raised for a packet that timed out.
    /// </summary>
    public delegate void PacketTimedOutEventHandler(object sender, PacketTimedOutEventArgs e);

}
