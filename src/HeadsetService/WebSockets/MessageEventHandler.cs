/*
 * Delegates for a received text message and for client disconnection.
 */
namespace HeadsetService.WebSockets
{
    public delegate void ClientDisconnectedEventHandler();
    public delegate void MessageEventHandler(string message);
}
