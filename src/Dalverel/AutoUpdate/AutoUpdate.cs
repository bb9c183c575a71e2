/*
 * Enumerations for license status and the outcome of an update check, numbered by declaration
 * order from zero.
 */
using System.Security;

namespace Dalverel.AutoUpdate
{
    public enum LicStat
    {
        NoInit, 
        Reading,
        NoLicense,
        ErrLicense,
        ExpiredLicense,
        ValidLicense, 
        ValidWarning, 
        TampLicense,
    }
    
    public enum Result
    {
        NotReachable, 
        SameVersion, 
        NewVersion,
        Invalid,
    }

}
