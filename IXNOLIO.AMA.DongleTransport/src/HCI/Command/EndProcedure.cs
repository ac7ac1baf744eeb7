namespace IXNOLIO.AMA.DongleTransport.HCI.Command
{
    /// <summary>
    /// The End command is used to end a GAP procedure that was started previously. 
    /// Examples of GAP procedures are device discovery, connection establishment, etc. 
    /// The procedure end will generate a response showing if the procedure was successfully stopped or 
    /// if there was an error in ending the procedure.<p/>
    /// Note: After succesfull response to such a call, the resulting events could
    /// come shortly after. This means that after starting a new procedure these events could stop it!
    /// </summary>
    class EndProcedure : HciCommand
    {
        protected override CommandClass GetCommandClassId()
        {
            return CommandClass.GenericAccessProfile;
        }

        protected override byte GetDataLength()
        {
            // Zero data bytes means FillPacket writes nothing.
            return 0;
        }

        protected override byte GetMessageId()
        {
            return 0x04;
        }

        protected override void FillPacket(ref byte[] packet, ref int index)
        {
        }
    }
}
