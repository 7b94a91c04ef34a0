/*
 * Controller operating modes with explicit numeric values from 0 to 12, plus a separate member at
 * 999.
 */
namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel.Enums
{
    public enum ControllerOperatingModeType
    {
        NO_INFO = 0,
        MANUAL = 1,
        LINKED = 2,
        ISOLATED = 3,
        COORDINATED = 4,
        CONTROLLED_MANUAL_MODE = 5,
        CENTRALISED = 6,
        CONTROLLED_LOCAL_MODE = 7,
        FORCED = 8,
        FAILURE = 9,
        TRAFFIC_BASED = 10,
        POWER_UP = 11,
        EMERGENCY = 12,
        ERROR_IN_TRASLATE = 999
    }
}
