/*
 * Rebuilds framed messages from the raw bytes of each socket receive and hands each finished one
 * to its SimpleSocketClient. A frame is a four-byte flags word followed, in fixed order, by only
 * the parts those flags select: a four-byte reply id, a four-byte command, a length-prefixed UTF-8
 * command text and a length-prefixed data package. Each part has its own MessagePartReceiver that
 * keeps its progress between calls. A frame split over several receives therefore resumes where it
 * stopped, and several frames in one receive are parsed in turn.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.IO;

namespace SimpleSocket
{
    class MessageReceiver : IDisposable
    {
        #region Variables
        internal const int MaxLength = 100 * 1024 * 1024; //largest text or data accepted, in bytes
        public byte[] ReceiveBuffer;
        /// <summary>
        /// Four-byte parts, read in this order: flags, reply id, command, text length, then text,
        /// data length, then data. Integers are decoded with BitConverter in the host's byte order.
        /// </summary>
        MessagePartReceiver flagsReceiver = new MessagePartReceiver(4);
        MessagePartReceiver responceIDReceiver = new MessagePartReceiver(4);
        MessagePartReceiver intHeaderReceiver = new MessagePartReceiver(4);
        MessagePartReceiver headerStrLenReceiver = new MessagePartReceiver(4);
        /// <summary>
        /// Starts at length 0 and is sized later by ReceiveLength from the peer's length prefix. A
        /// zero-length receiver counts as complete as soon as it is read, so an empty text or data
        /// package consumes no bytes.
        /// </summary>
        MessagePartReceiver headerStrReceiver = new MessagePartReceiver(0);
        MessagePartReceiver lengthReceiver = new MessagePartReceiver(4);
        MessagePartReceiver messageReceiver = new MessagePartReceiver(0);
        DateTime ReceiveStart;
        MessageFlags Flags;
        SimpleSocketClient Client;
        #endregion

        public MessageReceiver(SimpleSocketClient client)
        {
            Client = client;
            ReceiveBuffer = new byte[1024];
        }

        /// <summary>
        /// Read position in ReceiveBuffer, passed by ref so each part receiver advances it;
        /// BytesReceived marks the end of valid data.
        /// </summary>
        int Position = 0;
        int BytesReceived = 0;

        /// <summary>
        /// Worked case: flags 24 (Command | DataPackage) with a 10-byte payload make a 22-byte
        /// frame: 4 flag bytes, 4 command bytes, 4 length bytes and 10 data bytes. If only 9 bytes
        /// arrive, flags and command complete, the length receiver takes 1 byte and the method
        /// returns. The next call finishes the length, then the data.
        /// </summary>
        public void DataReceived(int bytesReceived)
        {
            // Each receive fills the buffer from index 0, so parsing restarts there while partial
            // progress lives in the part receivers.
            Position = 0;
            BytesReceived = bytesReceived;

            // run through the buffer...
            for (int i = 0; i <= ReceiveBuffer.Length; ++i)
            {

                if (!flagsReceiver.Complete)
                {
                    flagsReceiver.ReadData(BytesReceived, ReceiveBuffer, ref Position);

                    if (flagsReceiver.Complete)
                    {
                        Flags = (MessageFlags)BitConverter.ToInt32(flagsReceiver.Data, 0);
                        ReceiveStart = DateTime.Now;
                    }
                    else
                    {
                        return;
                    }
                }

                // Each step returns false only when its part is selected by the flags and is still
                // incomplete after taking what the buffer holds, and the method then waits for
                // more bytes. Parts that the flags don't select consume nothing.
                if (!ReceiveMessage(responceIDReceiver, MessageFlags.Responce, MessageFlags.ResponceRequest))
                    return;

                if (!ReceiveMessage(intHeaderReceiver, MessageFlags.Command))
                    return;

                if (!ReceiveLength(headerStrLenReceiver, headerStrReceiver, MessageFlags.CommandText))
                    return;

                if (!ReceiveMessage(headerStrReceiver, MessageFlags.CommandText))
                    return;

                if (!ReceiveLength(lengthReceiver, messageReceiver, MessageFlags.DataPackage))
                    return;

                if (!ReceiveMessage(messageReceiver, MessageFlags.DataPackage))
                    return;

                //Gather Received Data
                Message message = new Message();
                message.ReceiveStart = ReceiveStart;
                message.ReceiveComplete = DateTime.Now;
                if (Helpers.HasFlag(Flags, MessageFlags.ResponceRequest))
                {
                    message.ResponceRequested = true;
                }
                if (Helpers.HasFlag(Flags, MessageFlags.Responce) || Helpers.HasFlag(Flags, MessageFlags.ResponceRequest))
                {
                    message.ResponceID = BitConverter.ToUInt32(responceIDReceiver.Data, 0);
                }
                if (Helpers.HasFlag(Flags, MessageFlags.Command))
                {
                    message.Command = BitConverter.ToInt32(intHeaderReceiver.Data, 0);
                }
                if (Helpers.HasFlag(Flags, MessageFlags.DataPackage))
                {
                    message.ReceivedData = messageReceiver.Data;
                }
                if (Helpers.HasFlag(Flags, MessageFlags.CommandText))
                {
                    message.CommandText = System.Text.Encoding.UTF8.GetString(headerStrReceiver.Data);
                }
                // The Reset that follows allocates fresh arrays, so the arrays now held by the
                // message are not overwritten by the next frame. If unread bytes remain, the loop
                // parses the next frame starting at Position.
                Client.MessageComplete(Flags, message);

                //Reset
                Reset();

                //If the buffer has more data then loop again...
                if (Position == BytesReceived)
                    return;
            }
        }

        //StreamMessageReceive for a message
        bool ReceiveMessage(MessagePartReceiver msgReceiver, params MessageFlags[] flags)
        {
            if(Helpers.HasFlag(Flags, flags))
            {
                if (!msgReceiver.Complete)
                {
                    msgReceiver.ReadData(BytesReceived, ReceiveBuffer, ref Position);

                    if (!msgReceiver.Complete)
                        return false;
                }
            }
            return true;
        }

        //StreamMessageReceive for a data package with length
        bool ReceiveLength(MessagePartReceiver lenReceiver, MessagePartReceiver dataReceiver, params MessageFlags[] flags)
        {
            if (Helpers.HasFlag(Flags, flags))
            {
                if (!lenReceiver.Complete)
                {
                    lenReceiver.ReadData(BytesReceived, ReceiveBuffer, ref Position);
                    if (lenReceiver.Complete)
                    {
                        Int32 len = BitConverter.ToInt32(lenReceiver.Data, 0);
                        // The length comes from the peer and sizes the allocation: a negative or
                        // oversized one breaks the stream, and the client drops the connection.
                        if (len < 0 || len > MaxLength)
                            throw new InvalidDataException("Invalid length in the message: " + len);
                        // Setting Length allocates the data receiver's array at this size and
                        // clears its progress. A length of 0 is accepted and completes that part
                        // without consuming bytes.
                        dataReceiver.Length = len;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns every part to its start state, and the two variable parts go back to length 0
        /// until a new prefix sizes them. The client also calls this on disconnect, so a half-read
        /// frame is not continued on a later connection.
        /// </summary>
        public void Reset()
        {
            flagsReceiver.Reset();
            responceIDReceiver.Reset();
            intHeaderReceiver.Reset();
            headerStrLenReceiver.Reset();
            headerStrReceiver.Length = 0;
            lengthReceiver.Reset();
            messageReceiver.Length = 0;
        }

        public void Dispose()
        {
            flagsReceiver = null;
            responceIDReceiver = null;
            intHeaderReceiver = null;
            headerStrLenReceiver = null;
            headerStrReceiver = null;
            lengthReceiver = null;
            messageReceiver = null;
            Client = null;
        }
    }
}
