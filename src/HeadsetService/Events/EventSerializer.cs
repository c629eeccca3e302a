/*
 * Serializes a server event into a JSON envelope of two fields. The first is eventType, the
 * runtime class name such as "CallHeldEvent"; the second is content, holding the event's public
 * fields. The class cannot be constructed from outside; its method is static.
 */
using NLog;
using Newtonsoft.Json;

namespace HeadsetService.Events
{
    public class EventSerializer
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        // Forbid contruction
        private EventSerializer()
        {
        }

        // To match with latest API V2 specification
        public static string SerializeServerEvent(ServerEvent serverEvent)
        {
            return JsonConvert.SerializeObject(new ServerEventContent(serverEvent));
        }

        private class ServerEventContent
        {
            public readonly string eventType;
            public readonly ServerEvent content;

            public ServerEventContent(ServerEvent content)
            {
                this.eventType = content.GetEventType();
                this.content = content;
            }
        }
    }
}
