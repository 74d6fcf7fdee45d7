using System;
using System.Linq;

namespace SimpleSocket
{
    /// <summary>
    /// Collects one part of fixed Length that may arrive split across receive buffers. With Length
    /// 10 and reads of 6 then 8 bytes, it takes 6, then 4, leaving 4 for the next part.
    /// </summary>
    class MessagePartReceiver
    {
        public int Length 
        {
            get
            {
                return length;
            }
            set
            {
                length = value;
                // Changing the length discards bytes already collected and allocates a fresh
                // buffer; a negative value throws.
                Reset();
            }
        }
        public byte[] Data { get; private set; }
        public bool Complete { get; private set; }

        private int BytesCompleted { get; set; }

        private int length = 0;
        public MessagePartReceiver(int length)
        {
            Length = length;
            Reset();
        }
        
        public void Reset()
        {
            // A new array each time, so Data handed out earlier isn't overwritten by later parts.
            Data = new byte[Length];
            BytesCompleted = 0;
            Complete = false;
            
        }
        /// <summary>
        /// Reads teh bytes from the data and moves the position along...
        /// </summary>
        /// <param name="bytesReceived">Total bytes received, with start position already counted</param>
        /// <param name="buffer">data buffer</param>
        /// <param name="position">current possition in byte array</param>
        public void ReadData(int bytesReceived ,byte[] buffer, ref int position)
        {
            // check to see is complete first
            if (Complete)
                return;

            // get how many bytes we have to get
            int bytesToGet = bytesReceived - position;

            // get how many bytes we still need
            int remainingBytesNeeded = Length - BytesCompleted;

            // use the smaller amount
            if (bytesToGet < remainingBytesNeeded)
                remainingBytesNeeded = bytesToGet;

            // copy over to the receive
            Array.Copy(buffer, position, Data, BytesCompleted, remainingBytesNeeded);

            // set how many bytes completed
            BytesCompleted += remainingBytesNeeded;

            // add to the possition
            position += remainingBytesNeeded;

            // check to see if completed
            if (BytesCompleted == Length)
                Complete = true;
        }
    }
}
