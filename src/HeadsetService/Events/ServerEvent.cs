namespace HeadsetService.Events
{
    public abstract class ServerEvent
    {
        // To match with latest API V2 specification (example: "eventType": "ActivateDeviceReply")
        public string GetEventType()
        {
            return GetType().Name;
        }
    }
}
