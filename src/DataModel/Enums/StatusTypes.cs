/*
 * Status values for controllers, plans, detection units and detectors, each with explicit numbers.
 */
namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel.Enums
{
    public enum ControllerStatusType
    {
        NO_INFO = 0,
        ON = 1,
        POWER_UP = 2,
        DARK = 3,
        FLASH = 4,
        PARTIAL_FLASH = 5,
        ALL_RED = 6,
        FAILURE_MODE_DARK = 7,
        FAILURE_MODE_FLASH = 8,
        PARTIAL_DARK = 9,
        /// <summary>
        /// Values from 100 form a separate range after the device states.
        /// </summary>
        TIMEOUT = 100,
        ERROR = 101,
        BUSY = 102,
        BLOCKED = 103,
        ERROR_IN_TRASLATE = 999
    }

    /// <summary>
    /// No member is 0, so a default value of this enum has no name.
    /// </summary>
    public enum ControllerPlanType
    {
        TIME_PLAN = 1,
        TRAFFIC_SITUATION = 2
    }

    public enum DetectionUnitStatusType
    {
        NO_INFO = 0,
        UP = 1,
        DOWN = 2
    }

    public enum DetectorStatusType
    {
        /// <summary>
        /// NO_INFO is -1 here, unlike the other enums, so a default value reads as UP.
        /// </summary>
        NO_INFO = -1,
        UP = 0,
        DOWN = 1,
        DOWN_BY_USER = 2,
        TIMED_OUT = 3,
        FORCED = 4
    }
}
