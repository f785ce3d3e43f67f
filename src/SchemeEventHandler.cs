/*
 * Signature for handlers receiving the sender and scheme event arguments.
 */
namespace AC.Launcher
{
    public delegate void SchemeEventHandler(object sender, ACSchemeHandlerEventArgs e);
}
