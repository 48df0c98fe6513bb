using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Cad;

namespace FENVALIN.AQ8
{
    /// <summary>
    /// One message on the AQ8 pipe, one line of text: the message name, the message id and the
    /// fields, divided by MessageTypes.SEPARATOR. A reply carries the id of the request it answers.
    /// </summary>
    public class Response
    {
        public string MessageType { get; }
        public Guid MessageId { get; }
        public string[] Fields { get; }

        public Response(string messageType, Guid messageId, params string[] fields)
        {
            MessageType = messageType;
            MessageId = messageId;
            Fields = fields;
        }

        /// <summary>
        /// A missing field reads as null.
        /// </summary>
        public string this[int index] => index < Fields.Length ? Fields[index] : null;

        public override string ToString()
        {
            return string.Join(MessageTypes.SEPARATOR.ToString(), new[] { MessageType, MessageId.ToString() }.Concat(Fields));
        }

        /// <summary>
        /// Null for a line that holds no message name and id.
        /// </summary>
        public static Response Parse(string line)
        {
            var parts = line?.Split(MessageTypes.SEPARATOR);
            if (parts == null || parts.Length < 2 || !Guid.TryParse(parts[1], out Guid id))
            {
                return null;
            }
            return new Response(parts[0], id, parts.Skip(2).ToArray());
        }
    }
}
