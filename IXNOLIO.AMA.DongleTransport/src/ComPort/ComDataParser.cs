/*
 * Buffers incoming serial bytes in a mutex-guarded queue and parses them into frames: a type byte,
 * a length byte, a class byte, a method byte, then length payload bytes. ParseData advances a
 * state machine by one step per call and keeps the partial header in the caller's ref arguments.
 * It returns true only once the payload has been read. Example: the queued bytes 80 02 0A 0B 11 22
 * take five calls and give type 0x80, length 2, class 0x0A, method 0x0B and data {0x11, 0x22} on
 * the fifth call.
 */
using System.Collections;
using System.Threading;

namespace IXNOLIO.AMA.DongleTransport.ComPort
{
    /// <summary>
    /// The states follow the order in which a frame's bytes arrive; after each payload the parser
    /// returns to PacketTypeToken.
    /// </summary>
    internal enum ParserStateEnum
    {
        PacketTypeToken = 0,
        LengthToken,
        ClassToken,
        MethodToken,
        DataToken
    }

    internal class ComDataParser
    {
        internal const byte PACKET_TYPE_EVENT = 0x80;
        internal const byte PACKET_TYPE_RESPONSE = 0x00;

        /// <summary>
        /// Per parser, as is the mutex: the state belongs to this parser's queue, so creating
        /// another parser leaves it alone.
        /// </summary>
        private ParserStateEnum parserState;

        private readonly Mutex bufferMutex;

        /// <summary>
        /// This is a non-generic queue of boxed bytes, hence the (byte) cast on every Peek and
        /// Dequeue.
        /// </summary>
        private readonly Queue dataQueue;

        public ComDataParser()
        {
            dataQueue = new Queue();
            
            bufferMutex = new Mutex();
            parserState = ParserStateEnum.PacketTypeToken;
        }

        public void EnQueueData(byte[] data)
        {
            bufferMutex.WaitOne();

            foreach (var b in data)
            {
                dataQueue.Enqueue(b);
            }

            bufferMutex.ReleaseMutex();
        }

        public void DeQueueData(int length)
        {
            bufferMutex.WaitOne();

            // Asking for at least the queued count empties the queue rather than dequeuing past
            // its end.
            if (length >= dataQueue.Count)
            {
                dataQueue.Clear();
            }
            else
            {
                for (uint i = 0; i < length; i++)
                {
                    dataQueue.Dequeue();
                }
            }

            bufferMutex.ReleaseMutex();
        }

        public void ClearData()
        {
            bufferMutex.WaitOne();

            dataQueue.Clear();

            bufferMutex.ReleaseMutex();
        }

        public int GetDataSize()
        {
            return dataQueue.Count;
        }

        public bool ParseData(ref byte type, ref ushort classCode, ref ushort methodCode, ref byte length, ref byte[] data)
        {
            var frameFound = false;
            bufferMutex.WaitOne();

            // An empty queue skips every state, so a frame with length 0 completes only on a call
            // made while some later byte is already queued.
            if (dataQueue.Count != 0)
            {
                switch (parserState)
                {
                    case ParserStateEnum.PacketTypeToken:
                        var packetType = (byte) dataQueue.Peek();

                        // Bytes that match neither packet type are dropped, one per call, until a
                        // type byte lines the stream up again.
                        if (packetType == PACKET_TYPE_EVENT || packetType == PACKET_TYPE_RESPONSE)
                        {
                            type = (byte) dataQueue.Dequeue();
                            parserState = ParserStateEnum.LengthToken;
                        }
                        else
                        {
                            // strip off data and look again for the next token.
                            dataQueue.Dequeue();
                        }

                        break;

                    case ParserStateEnum.LengthToken:
                        length = (byte) dataQueue.Dequeue();
                        parserState = ParserStateEnum.ClassToken;
                        break;

                    case ParserStateEnum.ClassToken:
                        // classCode and methodCode are ushort but filled from one byte each, so
                        // they range from 0 to 255.
                        classCode = (byte) dataQueue.Dequeue();
                        parserState = ParserStateEnum.MethodToken;
                        break;

                    case ParserStateEnum.MethodToken:
                        methodCode = (byte) dataQueue.Dequeue();
                        parserState = ParserStateEnum.DataToken;
                        break;

                    case ParserStateEnum.DataToken:
                        if (type == PACKET_TYPE_EVENT || type == PACKET_TYPE_RESPONSE)
                        {
                            // With too few bytes queued, both the queue and the state stay
                            // untouched, which the listener reads as a partial payload.
                            if (dataQueue.Count >= length)
                            {
                                data = new byte[length];
                                for (uint i = 0; i < data.Length; i++)
                                {
                                    data[i] = (byte) dataQueue.Dequeue();
                                }

                                frameFound = true;
                                parserState = ParserStateEnum.PacketTypeToken;
                            }
                        }

                        else
                        {
                            // This branch is reached when the caller's type is neither packet
                            // type; the call returns false and parsing restarts at the type byte.
                            parserState = ParserStateEnum.PacketTypeToken; // Wait for new token
                        }

                        break;

                    default:
                        break;
                }
            }

            bufferMutex.ReleaseMutex();
            return frameFound;
        }
    }
}
