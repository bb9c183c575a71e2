/*
 * Delegate types for UI-flow events: the bare event, the event with a data object, or the event
 * with a string value plus data.
 */
namespace MAUI;
using System.Security.Cryptography;


public delegate void WinUIEventHandler(MileRa.UIFlow.UIEvent e);
public delegate void WinUIDataEventHandler(MileRa.UIFlow.UIEvent e,object data);
public delegate void WinUIDataEventHandler_new(MileRa.UIFlow.UIEvent e,string val,object data);
