/*
 * Keys that ReadValueAsync matches, case-sensitively, to pick a FOCAS reading; each of the 24
 * constants has a case there. Since they are const, the switch uses them as patterns, and changing
 * a value changes the key callers must send.
 */
namespace TracerWPF.Services.Fanuc;

/// <summary>Nomi delle variabili Fanuc esposte da TRACER.</summary>
public static class FanucVariables
{
    public const string Status = "STATUS_RUN";
    public const string Mode = "STATUS_MODE";
    public const string ProgramNumber = "PROGRAM_NUMBER";
    /// <summary>
    /// The X, Y and Z keys map to axis indices 1, 2 and 3.
    /// </summary>
    public const string AxisX = "AXIS_X";
    public const string AxisY = "AXIS_Y";
    public const string AxisZ = "AXIS_Z";
    public const string SpindleSpeed = "SPINDLE_SPEED";
    public const string PartCount = "PART_COUNT";
    public const string PartCountTotal = "PART_COUNT_TOTAL";
    public const string Emergency = "STATUS_EMERGENCY";
    public const string Alarm = "STATUS_ALARM";
    public const string Motion = "STATUS_MOTION";
    public const string Editing = "STATUS_EDITING";
    public const string RelativeX = "AXIS_REL_X";
    public const string RelativeY = "AXIS_REL_Y";
    public const string RelativeZ = "AXIS_REL_Z";
    public const string MachineX = "AXIS_MACHINE_X";
    public const string MachineY = "AXIS_MACHINE_Y";
    public const string MachineZ = "AXIS_MACHINE_Z";
    public const string FeedRate = "FEED_RATE";
    public const string PowerOnTime = "TIME_POWER_ON";
    public const string OperatingTime = "TIME_OPERATING";
    public const string CuttingTime = "TIME_CUTTING";
    public const string CncId = "CNC_ID";
}
