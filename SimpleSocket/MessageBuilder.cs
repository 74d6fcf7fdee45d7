/*
 * Serializes a message into bytes. Assigning Message, Command, CommandText or ResponceID also sets
 * its Contains flag, so only assigned parts are written. GetMessage emits a four-byte flags
 * integer, then the response ID, the command, length-prefixed UTF-8 command text and the
 * length-prefixed payload, in that order. BitConverter writes the integers, so they follow the
 * machine's byte order.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace SimpleSocket
{

    internal class MessageBuilder
    {
        private uint _responceID;
        public bool RequestResponce {get;set;}

        public bool ContainsMessage {get;set;}

        private byte[] _message;
        public byte[] Message
        {
            get
            {
                return _message;
            }
            set
            {
                ContainsMessage = true;
                _message = value;
            }
        }

        public bool ContainsCommand {get;set;}

        private int _command;
        public int Command
        {
            get
            {
                return _command;
            }
            set
            {
                ContainsCommand = true;
                _command = value;
            }
        }

        public bool ContainsCommandText {get;set;}

        private string _commandText;
        public string CommandText
        {
            get
            {
                return _commandText;
            }
            set
            {
                ContainsCommandText = true;
                _commandText = value;
            }
        }

        public bool ContainsResponceID {get;set;}

        public uint ResponceID
        {
            get
            {
                return _responceID;
            }

            set
            {
                ContainsResponceID = true;
                _responceID = value;
            }
        }

        public byte[] GetMessage()
        {
            // Requesting a response without an assigned ResponceID throws before anything is
            // built.
            if (RequestResponce && !ContainsResponceID) throw new Exception("ResponceID must be supplied when requesting a responce");
            var messageItems = new List<byte[]>();
            MessageFlags flags = 0;
            // With an ID, exactly one of ResponceRequest or Responce is set, chosen by
            // RequestResponce; without an ID, neither is set.
            if(ContainsResponceID && RequestResponce){
                flags |= MessageFlags.ResponceRequest;
            }
            if(ContainsResponceID && !RequestResponce){
                flags |= MessageFlags.Responce;
            }
            if(ContainsResponceID){
                messageItems.Add(BitConverter.GetBytes(ResponceID));
            }
            if (ContainsCommand)
            {
                flags |= MessageFlags.Command;
                messageItems.Add(BitConverter.GetBytes(Command));
            }

            if (ContainsCommandText)
            {
                flags |= MessageFlags.CommandText;
                // A null CommandText is written as zero-length text: a length field of 0 and no
                // bytes.
                var data = Encoding.UTF8.GetBytes(CommandText ?? "");
                messageItems.Add(BitConverter.GetBytes(data.Length));
                messageItems.Add(data);
            }

            if (ContainsMessage)
            {
                flags |= MessageFlags.DataPackage;
                messageItems.Add(BitConverter.GetBytes(Message.Length));
                messageItems.Add(Message);
            }
            var flagsBytes = BitConverter.GetBytes((int)flags);
            // The flags go in front only after every section has added its bit. For example,
            // Command 5 with CommandText "hi" gives 4 flag bytes, 4 command bytes, a length of 2
            // in 4 bytes and 2 text bytes, 14 bytes in all.
            messageItems.Insert(0, flagsBytes);
            return Helpers.Combine(messageItems.ToArray());
        }
    }
}
