/*
 * Feeds serial chunks into a ComDataParser and drains it one parser step at a time, turning each
 * completed frame into an event or a response. Event frames become HCI events through EventCreator
 * and are raised via HciEventReceived. Response frames are decoded only so that a nonzero result
 * can be logged. StartListen must run before data arrives, because it clears the parser queue and
 * hooks RxDataReceived into the port's callback.
 */
using System;
using System.IO.Ports;
using IXNOLIO.AMA.DongleTransport.HCI.Event;
using IXNOLIO.AMA.DongleTransport.HCI.Response;
using NLog;

namespace IXNOLIO.AMA.DongleTransport.ComPort
{
    internal class ComDataListener
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This field is static, so all listeners share it, and the most recently constructed
        /// listener sets the port for all of them.
        /// </summary>
        private static ComInterface comInterface;

        private readonly ComDataParser comDataParser;

        // The frame being parsed; kept between calls, since its payload can come in a later chunk.
        private byte type = 0;
        private ushort classCode = 0xFF;
        private ushort methodCode = 0xFF;
        private byte length = 0;
        private byte[] data = null;

        public event EventHandler<HciEventArgs> HciEventReceived;


        public ComDataListener(ComInterface interfaceToUse)
        {
            comDataParser = new ComDataParser();
            comInterface = interfaceToUse;
        }
        
        public void StartListen()
        {
            comDataParser.ClearData();
            // Each call adds another subscription, so calling StartListen twice delivers every
            // chunk twice.
            comInterface.RxDataCallback += RxDataReceived;
        }

        public void RxDataReceived(byte[] data)
        {
            comDataParser.EnQueueData(data);
            HandleReceivedData();
        }
        
        private void HandleReceivedData()
        {
            // Each ParseData call consumes at most one header byte or one whole payload, so one
            // frame takes several turns of this loop. The loop ends when the queue is empty or a
            // pass takes nothing.
            while (comDataParser.GetDataSize() > 0)
            {
                var sizeBefore = comDataParser.GetDataSize();
                var packageFound = comDataParser.ParseData(ref type, ref classCode, ref methodCode, ref length, ref data);
                if (!packageFound && comDataParser.GetDataSize() == sizeBefore)
                {
                    // Nothing was taken: the payload is partial and waits for the next chunk.
                    break;
                }

                if (packageFound)
                {
                    if (type == ComDataParser.PACKET_TYPE_EVENT)
                    {
                        var hciEvent = EventCreator.CreateEvent(classCode, methodCode, data);
                        // Frames for which EventCreator returns null are dropped without notice.
                        if (hciEvent != null)
                        {
                            var hciEventArgs = new HciEventArgs { HciEvent = hciEvent };
                            HciEventReceived?.Invoke(this, hciEventArgs);
                        }
                    }
                    else if (type == ComDataParser.PACKET_TYPE_RESPONSE)
                    {
                        Log.Trace($"Got response with classCode {classCode:x2}, methodCode {methodCode:x2} and length {length}");
                        var hciResponse = ResponseCreator.CreateResponse(classCode, methodCode, data);
                        if (hciResponse != null)
                        {
                            // A nonzero Result is only logged; the response goes no further.
                            if (hciResponse.Result != 0)
                            {
                                // seems to be an error
                                Log.Info($"Got HCI response with result 0x{hciResponse.Result:x4}. => Seems to be an error!");
                            }
                        }
                    }

                    // reset data 
                    type = 0;
                    // The fields return to their start values so the next frame's header is read
                    // afresh. Note that a type of 0 equals PACKET_TYPE_RESPONSE.
                    classCode = 0xFF;
                    methodCode = 0xFF;
                    length = 0;
                    data = null;
                }
            }
        }
    }
}
