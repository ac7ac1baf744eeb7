/*
 * Groups commands, events and responses into eight numbered classes from 0 to 7, which event and
 * response interfaces report alongside a ushort method code to identify the operation.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI
{
    /// <summary>
    /// Values are explicit, so reordering members keeps the numbers each class is matched by.
    /// </summary>
    public enum CommandClass
    {
        ///<summary>System</summary>
        System = 0,
        ///<summary>PersistentStore</summary>
        PersistentStore = 1,
        ///<summary>AttributeDatabase</summary>
        AttributeDatabase = 2,
        ///<summary>Connection</summary>
        Connection = 3,
        ///<summary>AttributeClient</summary>
        AttributeClient = 4,
        ///<summary>SecurityManager</summary>
        SecurityManager = 5,
        ///<summary>GenericAccessProfile</summary>
        GenericAccessProfile = 6,
        ///<summary>Hardware</summary>
        Hardware = 7
    }
}
