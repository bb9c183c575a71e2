/*
 * Base for a report view that gathers data for the active ECU in one Reload pass and hands it to
 * the subclass in four groups. Reload fills user details, then identification values, then fault
 * codes, then reporting values, each through its own abstract setter. IsLocked stays true for the
 * whole pass. One list is reused for the first two groups and cleared after each hand-off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorvoRia;
using MileRa.Activity;
using MileRa.DataModel;

namespace MileRa.UIFlow
{
    public abstract class IViewReport : IUIView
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
            Reload();
        }

        public void Stop() { }

        public void Reload()
        {
            IsLocked = true;
            dynamic lic = DiagData.Lic;
            var sess = ECUSession.GetSession(dr.ActiveECU);
            // The creation time uses a 12-hour clock (hh) with an AM/PM marker (tt) and a
            // three-letter month name.
            var info = new List<Tuple<string, string>>
            {
                new Tuple<string, string>("Created by", lic.Name + ", " + lic.Company),
                new Tuple<string, string>("Created on", DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt"))
            };
            info.Add(new Tuple<string, string>("Vehicle", ((cVehicle)dr.ActiveVeh).ModelName + ", " + dr.ActiveVeh.RegNo));
            info.Add(new Tuple<string, string>("Mileage(User)", dr.ActiveVeh.Mileage));
            SetUserFields(info.ToArray());
            // ToArray already copied the entries, so clearing leaves the array given to
            // SetUserFields intact and frees the list to collect identification pairs.
            info.Clear();
            var ecu = dr.ActiveECU.GetECU();
            var rdI = new RtnIdent(dr);
            rdI.Valchanged += (i, v) =>
            {
                // The index from the event selects the field in the variant's Identification list,
                // and its CodeName becomes the label for the value.
                var f = ((cECUVariant)dr.ActiveECU.GetECU()).Identification[i];
                info.Add(new Tuple<string, string>(f.CodeName, v));
            };
            rdI.ExecSync(sess);
            SetIdentFields(info.ToArray());
            info.Clear();
            var rdD = new RtnDTCRead();
            rdD.ExecSync(sess);
            SetDTCCode(rdD.Result);
            var dyns = new List<Tuple<string, string, string>>();
            var repDynVals = ecu.GetRepDynVals();
            // With no reporting values, the list stays empty and SetDynFields is still called with
            // an empty array.
            if (repDynVals != null)
            {
                var rdDV = new RtnDynVal(repDynVals.Values);
                rdDV.Init(sess);
                rdDV.Valchanged += (n, v) =>
                {
                    var pr = repDynVals[n];
                    dyns.Add(new Tuple<string, string, string>(((cDynVal)pr).DispText, v, ((cDynVal)pr).Unit));
                };
                rdDV.ExecSync(sess);
            }
            SetDynFields(dyns.ToArray());
            IsLocked = false;
        }

        public void HandleActivity(UIEvent ev, dynamic data) { }
        public abstract void SetUserFields(Tuple<string, string>[] fields);

        public abstract void SetIdentFields(Tuple<string, string>[] fields);

        public abstract void SetDTCCode(Tuple<string, string, string>[] result);

        public abstract void SetDynFields(Tuple<string, string, string>[] fields);
    }
}
