/*
 * Base for a view that lists functions of the active ECU and hosts one function view at a time.
 * SetMainGroup picks the group before Init. Init filters the names from GetSplFuncList by that
 * group. It gives them to the subclass with a selection callback that starts, reloads or swaps the
 * hosted view.
 */
using System;
using System.Collections.Generic;
using MileRa.DataModel;

namespace MileRa.UIFlow
{
    public abstract class IViewSplFn : IUIView
    {
        public View SubList => new View { ViewType = ViewType.Default };

        public View MainList => new View { ViewType = ViewType.Default };

        public abstract View Content { get; }
        public event UIEventHandler UIEvent = delegate { };

        private IUIView curFnView;
        private string curFn;
        private ECUVariant ecu;
        private string group;

        public void HandleActivity(UIEvent ev, dynamic data) { }

        /// <summary>
        /// Locked only while the hosted function view reports itself locked.
        /// </summary>
        public bool IsLocked => curFnView != null && curFnView.IsLocked;

        public void Init(Diagroot dr, dynamic param)
        {
            ecu = dr.ActiveECU.GetECU();
            curFn = "";
            var spl_funcs = ecu.GetSplFuncList();
            var splist = new List<string>();
            // Group "Special Functions" takes names without ';'. Any other group takes entries
            // shaped header;name whose trimmed header matches, keeping the trimmed name. For
            // example, "Brakes; Bleed" under group Brakes lists Bleed.
            if (group == "Special Functions")
            {
                foreach (var s in spl_funcs)
                {
                    if (s.Contains(";")) continue;
                    splist.Add(s);
                }
            }
            else
            {
                foreach (var s in spl_funcs)
                {
                    var lst = s.Split(';');
                    if (lst.Length == 1) continue;
                    var hdr = lst[0].Trim();
                    if (hdr == group)
                        splist.Add(lst[1].Trim());
                }
            }
            UpdateSubList(splist.ToArray(), delegate (IUIView v, string fn)
            {
                if (v == null) return;
                // A locked current view blocks any switch. Picking the same view and function
                // again reloads it instead of re-initialising it.
                if (curFnView != null && curFnView.IsLocked) return;
                if (curFnView == v && curFn == fn)
                {
                    curFnView?.Reload();
                    return;
                }
                curFnView?.Stop();
                curFnView = v;
                curFnView.Init(dr, fn);
                curFn = fn;
            });
        }

        public string GetSplFnView(string splFn)
        {
            var fn = ecu.GetSplFunc(splFn);
            return fn?.View;
        }

        public abstract void UpdateSubList(string[] l, SelectedUIHandler callback);

        public abstract void Reload();

        public abstract void Stop();

        public void SetMainGroup(string grp)
        {
            group = grp;
        }
    }
}
