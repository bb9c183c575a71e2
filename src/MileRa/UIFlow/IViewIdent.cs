/*
 * Base for a view that shows identification data of the active ECU. Init shows the vehicle image,
 * sets up the field labels and calls Reload. Reload streams each identified value to SetDataValue
 * as it arrives, then reads fault codes for SetDTCCode, keeping IsLocked true while it runs.
 */
using System;
using DorvoRia;
using MileRa.Activity;
using MileRa.DataModel;

namespace MileRa.UIFlow
{
    public abstract class IViewIdent : IUIView
    {
        protected Diagroot dr;

        public View SubList => new View { ViewType = ViewType.Hide };

        public View MainList => new View { ViewType = ViewType.Default };

        public abstract View Content { get; }
        public abstract event UIEventHandler UIEvent;

        public bool IsLocked { get; private set; }

        public virtual void Init(Diagroot dr, dynamic param)
        {
            this.dr = dr;
            SetImage(dr.ActiveVeh.GetImageFile());
            var ecu = dr.ActiveECU.GetECU();
            var fields = ecu.GetIdentCodes();
            // The model name goes first, ahead of the ECU's identification codes, so the label
            // list is one longer than what GetIdentCodes returns.
            fields.Insert(0, dr.ActiveVeh.ModelName);
            SetDataFields(fields.ToArray());
            Reload();
        }

        public void Stop() { }

        public void Reload()
        {
            IsLocked = true;
            var sess = ECUSession.GetSession(dr.ActiveECU);
            var rdR = new RtnIdent(dr);
            // Subscribed before ExecSync so no value change is missed.
            rdR.Valchanged += (i, v) => { SetDataValue(i, v); };
            rdR.ExecSync(sess);
            var rdD = new RtnDTCRead();
            rdD.ExecSync(sess);
            SetDTCCode(rdD.Result);
            IsLocked = false;
        }

        public void HandleActivity(UIEvent ev, dynamic data) { }

        public abstract void SetImage(string file);

        public abstract void SetDataFields(string[] fields);

        public abstract void SetDataValue(int idx, string val);

        public abstract void SetDTCCode(Tuple<string, string, string>[] result);
    }
}
