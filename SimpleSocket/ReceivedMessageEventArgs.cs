/*
 * Carries one incoming message to MessageReceived handlers and lets the handler answer it. The
 * constructor copies the fields of the assembled Message. A reply goes back through the owning
 * SimpleSocketClient, tagged with the sender's reply id, which the sender's Request call is
 * waiting for. Payload helpers decode Data either as UTF-8 text or as a serialized object of the
 * type the caller names.
 */
using System;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace SimpleSocket
{
    public class ReceivedMessageEventArgs : EventArgs
    {
        #region Variables
        /// <summary>
        /// Not exposed; 0 means the sender asked for no reply, and SendResponce refuses to answer
        /// in that case.
        /// </summary>
        private uint ResponceID;
        private SimpleSocketClient Client;
        private DateTime _startReceivingAt;
        public DateTime StartedReceivingAt
        {
            get
            {
                return _startReceivingAt;
            }
            set
            {
                _startReceivingAt = value;
            }
        }
        private DateTime _compReceivingAt;
        public DateTime CompletedReceivingAt
        {
            get
            {
                return _compReceivingAt;
            }
            set
            {
                _compReceivingAt = value;
            }
        }
        private bool _responceRequested = false;
        public bool ResponceRequested
        {
            get
            {
                return _responceRequested;
            }
            set
            {
                _responceRequested = value;
            }
        }
        private int _command;
        public int Command
        {
            get
            {
                return _command;
            }
            set
            {
                _command = value;
            }
        }
        private string _commandText;
        public string CommandText
        {
            get
            {
                return _commandText;
            }
            set
            {
                _commandText = value;
            }
        }
        private byte[] _data;
        public byte[] Data
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
            }
        }
        private bool _responceSent = false;
        public bool ResponceSent
        {
            get
            {
                return _responceSent;
            }
            private set
            {
                _responceSent = value;
            }
        }
        #endregion

        internal ReceivedMessageEventArgs(SimpleSocketClient client, Message msg)
        {
            Client = client;

            ResponceRequested = msg.ResponceRequested;
            ResponceID = msg.ResponceID;
            Command = msg.Command;
            CommandText = msg.CommandText;
            Data = msg.ReceivedData;
            // StartedReceivingAt is when the flags word finished arriving and CompletedReceivingAt
            // is when the last part did, both local time from DateTime.Now.
            StartedReceivingAt = msg.ReceiveStart;
            CompletedReceivingAt = msg.ReceiveComplete;
            ResponceSent = false;
        }

        //Responce
        public void SendResponce(object obj)
        {
            // Both overloads allow at most one reply per message. The flag is set before the send,
            // so a send that throws still counts as the reply.
            if (ResponceID == 0) throw new Exception("Cannot send responce. No responce was requested.");
            if (ResponceSent) throw new Exception("The responce has already been sent. Cannot send another responce.");
            ResponceSent = true;
            Client.SendResponce(ResponceID, obj);

        }
        public void SendResponce(byte[] responce)
        {
            if (ResponceID == 0) throw new Exception("Cannot send responce. No responce was requested.");
            if (ResponceSent) throw new Exception("The responce has already been sent. Cannot send another responce.");
            ResponceSent = true;
            Client.SendResponce(ResponceID, responce);
        }
        public string DataAsUTF8()
        {
            return Encoding.UTF8.GetString(Data);
        }
        /// <summary>
        /// Decodes the same way as the client's requests: a BinaryFormatter with an
        /// ExpectedTypeBinder built for T, then a cast to T. That cast throws InvalidCastException
        /// when the decoded object is of another type.
        /// </summary>
        public T DataAs<T>()
        {
            BinaryFormatter ser = new BinaryFormatter();
            ser.Binder = new ExpectedTypeBinder(typeof(T));
            MemoryStream ms = new MemoryStream(Data);
            object obj = ser.Deserialize(ms);
            ms.Dispose();
            return (T)obj;
        }
    }
}
