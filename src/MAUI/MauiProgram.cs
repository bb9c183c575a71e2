using System;
using System.Collections.Generic;
using System.Threading;
using CommunityToolkit.Maui;
using MileRa.DataModel;
using MileRa.UIFlow;
using MAUI.Views;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using Syncfusion.Maui.Core.Hosting;
using View = MileRa.UIFlow.View;

namespace MAUI
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();

            builder
                .UseMauiApp<App>()
                .UseMauiCommunityToolkit()
                .ConfigureSyncfusionCore()
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                    fonts.AddFont("Bollinger-Bold.ttf", "Bollinger");
                    fonts.AddFont("arial.ttf", "ArialFont");
                });

#if DEBUG
            builder.Logging.AddDebug();
#endif
            return builder.Build();
        }
    }
    class DTCModelClass
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public string Text { get; set; }
        public string Status { get; set; }
        public string Link { get; set; }
        internal static string GetHeader(string v)
        {
            return  "Id"+v+
                    "Code"+v+
                    "Text" + v +
                    "Status";
        }

        internal string Serialize(string v)
        {
            return  Id+v+
                    Code+v+
                    Text+v+
                    Status;
        }
    }
    class InjectorModelClass
    {
        public string Value { get; set; }
        public string Unit { get; set; }
    }
    class NVU
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Unit { get; set; }
    }
    class IdentModelClass
    {
        public IdentModelClass() { }
        public IdentModelClass(Tuple<string, string> f)
        {
            this.Name = f.Item1;
            this.Value = f.Item2;
        }
        public string Name { get; set; }
        public string Value { get; set; }

        internal string Serialize(string d)
        {
            return Name + d + Value;
        }
    }
    class MDPModelClass
    {
        public int Index { get; set; }
        public string Value { get; set; }
    }
    class DyModelClass
    {
        public string Name { get; set; }
    }
    public class Screen
    {
        public string Name { get; set; }

        public List<string> Points { get; set; }
    }
    class UIVehSel : IViewVehSel
    {
        private ViewVehicleSelection view;
        private UIContainer parent;

        public UIVehSel(UIContainer parent, ViewVehicleSelection view)
        {
            this.parent = parent;
            this.view = view;
        }
        override public View Content
        {
            get
            {
                return new View() { ViewType = ViewType.ViewSingle, Widget = view };
            }
        }

        public override event UIEventHandler UIEvent;

        public override void Init(Diagroot dr, object param)
        {
            view.Init(dr.GetOEMList(), (t, v) =>
            {
                try
                {
                    switch (t)     
                    {
                        case ListType.OEM:
                            dr.ActiveOEM = v;
                            return dr.GetVehList();
                        case ListType.Model:
                            return dr.GetModel(v);
                        case ListType.Image:
                            return dr.GetImage(v);
                        case ListType.Ecu:
                            return dr.GetEcuList(v);
                        case ListType.EcuImage:
                            return dr.GetEcuImage(v);
                        case ListType.Done:
                            {
                                var tok = v.Split(',');
                                dr.SelectVehicle(tok[1], tok[2]);
                                dr.SelectECU(tok[2]);
                                dr.ActiveVeh.Mileage = tok[3];
                                dr.ActiveVeh.RegNo = tok[4];
                                UIEvent.Invoke(this, MileRa.UIFlow.UIEvent.Done, null);
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    DBG.LogEx(this,e);
                    parent.ShowEx(e);
                }
                return null;
            });
        }
    }
    class UIDTC : IViewDTC
    {
        private ViewDtcs viewDTC;
        public UIDTC(ViewDtcs viewDTC, bool isHistory = false)
        {
            this.viewDTC = viewDTC;
            viewDTC.UIEvent += ViewDTC_UIEvent;
            IsHistory = isHistory;
        }
        private void ViewDTC_UIEvent(MileRa.UIFlow.UIEvent e)
        {
            UIEvent.Invoke(this,e,null);
        }
        override public View Content
        {
            get
            {
                return new View() { ViewType = ViewType.ViewSingle, Widget = viewDTC };
            }
        }

        public override event UIEventHandler UIEvent;
        public override void UpdateEnv(Tuple<string,string,string>[] code)
        {
            viewDTC.UpdateEnv(code);
        }
        public override void UpdateCode(string basePath,Tuple<string, string, string>[] code, SelectionHandler callback)
        {
            viewDTC.UpdateCode(basePath,code,callback);
        } 
    }
    class UIActuators : IViewActuators
    {
        private ViewActuators viewActuators;
        private MAUIContainer parent;
        
        public UIActuators(ViewActuators viewActuators, MAUIContainer parent)
        {
            this.viewActuators = viewActuators;
            this.parent = parent;
        }
        override public View Content
        {
            get
            {
                return new View() { ViewType = ViewType.ViewSingle, Widget = viewActuators };
            }
        }

        public override void Init(Diagroot dr, object param)
        {
            base.Init(dr, EGroupType.Actuator);
        }
        public override void SetDataFields(List<Tuple<string, string, string, string>> name_stat_res,
                                           Action<int> OnStart,
                                           Action<int> OnStop,
                                           Action<string> OnValueChange)
        {
            viewActuators.SetDataFields(name_stat_res, 
                (idx) =>
                {
                    try
                    {
                        OnStart(idx);
                    }
                    catch(ThreadAbortException)
                    {
                        throw;
                    } 
                    catch (Exception e)
                    {
                        // OnStart runs on the view's worker thread: the alert goes to the UI thread.
                        DBG.LogEx(this,e);
                        SetDataValue(idx, "Failed", e.Message);
                        IsLocked = false;
                        Microsoft.Maui.Dispatching.IDispatcher d = null;
                        try { d = viewActuators.Dispatcher; } catch (Exception) { }
                        if (d != null && d.IsDispatchRequired) d.Dispatch(() => this.parent.ShowEx(e));
                        else this.parent.ShowEx(e);
                    }
                }, OnStop,OnValueChange);
        }
        public override void SetDataValue(int idx, string stat, string res)
        {
            base.SetDataValue(idx, stat, res);
            viewActuators.SetDataValue(idx, stat,res);
        }
        public override void SetL1Menu(string[] l1, SelectionHandler callback)
        {
            parent.InitSubList(l1, callback);
        }
        public override void SetL2Menu(string[] l2, SelectionHandler callback)
        {
            viewActuators.SetL2Menu(l2, callback);
        }

    }
}
