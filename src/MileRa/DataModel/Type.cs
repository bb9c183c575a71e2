/*
 * Enumerations for diagnostic function groups, service commands and communication setup steps.
 */
namespace MileRa.DataModel
{
    public enum EGroupType
    {
        DynVal,
        Actuator,
        Adjustment,
        /// <summary>Special Function</summary>
        SplFunc,

        RepDynVal,
        RecDynVal
    }

    /// <summary>
    /// START is 0, STOP 1; RES, ON and SET are all 2, MON and OFF both 3, so those names compare
    /// equal.
    /// </summary>
    public enum SerType
    {
        START,  //0
        STOP,   //1

        RES,
        MON,

        ON = 2,
        OFF = 3,
        
        SET = 2
    }

    public enum eCommParamType
    {
        StartComm,
        HandShake,
        DiagSession,
        ReadInfoDiagSession,
        ActuatorDiagSession,
        ActuatorSKDll,
        SKDll1,
        DTCHistory,
        ReqSeed,
    }
}
