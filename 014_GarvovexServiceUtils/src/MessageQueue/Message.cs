/*
 * Immutable envelope that pairs a topic with a typed payload and an identifier; public callers get
 * an empty Id, and only code in this assembly can supply one through the internal constructor.
 */
using System.Linq;
using System.Reflection;

namespace Garvovex.ServiceUtils.MessageQueue
{
    public class Message<T>
    {
        public Message(string topic, T payload) : this(string.Empty, topic, payload)
        {
        }

        internal Message(string id, string topic, T payload)
        {
            Id = id;
            Topic = topic;
            Payload = payload;
        }

        public string Id { get; }

        public string Topic { get; }

        public T Payload { get; }

        public override string ToString()
        {
            // Reflects over the runtime type's public properties, so a subclass's extra properties
            // also appear, one "Name - value" pair per line.
            return string.Join("\n",
                GetType().GetProperties().Select(p => $"{p.Name} - {p.GetValue(this)}")
            );
        }
    }
}
