/*
 * Orders the steps of a controller setup wizard: welcome, steering, pedals, gears, starter,
 * glances, then completion. Values run from 0 in declaration order, so inserting a member
 * renumbers every later stage.
 */
namespace AC.Launcher.Controls
{
    public enum WizardStage
    {
        Welcome,

        SteeringMove,
        SteeringCenter,
        SteeringDegrees,
        SteeringDegreesSet,

        PedalsThrottle,
        PedalsThrottleRelease,
        PedalsBrake,
        PedalsBrakeRelease,
        PedalsClutch,
        PedalsClutchRelease,
        PedalsDone,

        GearsSequentialUp,
        GearsSequentialDown,
        GearsHShifterActive,
        Gears2,
        Gears3,
        Gears4,
        Gears5,
        Gears6,
        Gears7,
        GearsR,
        GearsN,

        Starter,

        GlanceLeft,
        GlanceRight,

        Completed
    }
}
