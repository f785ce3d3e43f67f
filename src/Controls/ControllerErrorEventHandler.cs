/*
 * Signature for controller error handlers, receiving the sender and error arguments.
 */
namespace AC.Launcher.Controls
{
    public delegate void ControllerErrorEventHandler(object sender, ControllerErrorEventHandlerArgs args);
}
