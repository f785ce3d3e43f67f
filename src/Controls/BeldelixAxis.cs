/*
 * Lists eight axis names: x, y and z, their rotations, and two sliders.
 */
namespace AC.Launcher.Controls
{
    public enum BeldelixAxis
    {
        x,
        y,
        z,
        rx,
        ry,
        rz,
        slider0,
        slider1
    }
}
