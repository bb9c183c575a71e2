/*
 * Base for a view that shows fault codes of the Diagroot's active ECU. Init stores the Diagroot
 * and calls Reload. Reload reads the codes and passes them to the subclass with a callback that
 * reads environment data for one code. HandleActivity runs a routine built from the ECU's DTC
 * config, then reloads.
 */
using System;
using DorvoRia;
using MileRa.Activity;
using MileRa.DataModel;

namespace MileRa.UIFlow
{
    public abstract class IViewDTC : IUIView
    {
        /// <summary>
        /// Passed to both the code read and the environment read; set it before Init, since Init
        /// reloads at once.
        /// </summary>
        protected bool IsHistory;
        private Diagroot dr;

        public View MainList => new View { ViewType = ViewType.Default };

        public View SubList => new View { ViewType = ViewType.Hide };

        public abstract View Content { get; }
        public abstract event UIEventHandler UIEvent;

        public bool IsLocked { get; private set; }

        public void Init(Diagroot dr, dynamic param)
        {
            this.dr = dr;
            Reload();
        }

        /// <summary>
        /// Every event runs the same routine; ev and data are ignored.
        /// </summary>
        public void HandleActivity(UIEvent ev, dynamic data)
        {
            var sess = ECUSession.GetSession(dr.ActiveECU);
            var ecu = dr.ActiveECU.GetECU();
            var svc = Service.Get(ecu, ecu.DTCConfig.EraseServices);
            var ra = new RtnGenSendRecv { Param = new RoutineParam { Service = svc, FF = dr.ActiveECU.FF } };
            ra.ExecSync(sess);
            Reload();
        }

        public void Reload()
        {
            var sess = ECUSession.GetSession(dr.ActiveECU);
            var rd = new RtnDTCRead(IsHistory);
            rd.ExecSync(sess);
            // Update info
            var dl = dr.ActiveECU.GetECU().DTCConfig.GetLinkPath();
            UpdateCode(dl, rd.Result, delegate (string code)
            {
                var xrd = new RtnDTCReadEnv(code, IsHistory);
                xrd.ExecSync(sess);
                UpdateEnv(xrd.Result);
                return true;
            });
            // Runs after UpdateCode returns, so UpdateEnv must accept null.
            UpdateEnv(null);
        }

        public void Stop() { }

        public abstract void UpdateEnv(Tuple<string, string, string>[] code);

        public abstract void UpdateCode(string basePath, Tuple<string, string, string>[] code, SelectionHandler callback);
    }
}
