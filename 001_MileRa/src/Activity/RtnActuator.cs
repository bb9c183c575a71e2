using MileRa.DataModel;
using System;
using System.Threading;
using System.Diagnostics;

namespace MileRa.Activity
{
    public partial class RtnActuator : IRoutine
    {
        enum _exitReason { EXP, TIMER, MON, STOP }

        Diagroot dr;
        Actuator act;
        Actuator act2;
        private readonly Action statusCallback;
        public bool AllowStop;
        public bool IgnoreCommonDiagSession = false;
        public bool IgnoreCommonSKDLL = false;

        AutoResetEvent userFlag = new AutoResetEvent(false);

        public RtnActuator(Diagroot dr, Actuator act, Action statusCallback)
        {
            this.statusCallback = statusCallback;
            this.dr = dr;
            this.act = act;
        }

        public RtnActuator(Diagroot dr, Actuator act,Actuator act2, Action statusCallback)
        {
            this.statusCallback = statusCallback;
            this.dr = dr;
            this.act = act;
            this.act2 = act2;
        }

        string setVal;
        bool stopped;
        public override void SetValue(string v)
        {
            setVal = v;
            userFlag.Set();
        }
    }
}
