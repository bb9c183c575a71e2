/*
 * Only enums and delegate signatures are declared here, with no logic, so subscribers supply all
 * behavior for filling panels and each step's choice list.
 */
using MileRa;
using MileRa.UIFlow;
using Microsoft.Maui.Controls;

namespace MAUI
{
    public delegate void SetViewContentHandler(PanelType p, ViewType v, ContentView c);
    public enum PanelType
    {
        Main, Sub, Content
    }

    public enum ListType
    {
        OEM, Model, Image, Ecu, EcuImage, Done
    }
    public delegate string[] GetListEventHandler(ListType t, string v);
}
namespace MAUI
{
    public static class ItemWave
    {
        public enum State { stDone = 2, stTout = 3 }
    }
}
