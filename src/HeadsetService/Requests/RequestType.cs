/*
 * Lists the request kinds the service distinguishes; the device and call entries mirror
 * IController's commands.
 */
namespace HeadsetService.Requests
{
    public enum RequestType
    {
        EstablishConnection,
        KeepAlive,
        GetControllers,
        ActivateDevice,
        DeactivateDevice,
        MuteDevice,
        UnmuteDevice,
        IncomingCall,
        OutgoingCall,
        ConnectedCall,
        HeldCall,
        EndedCall
    }
}
