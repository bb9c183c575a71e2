/*
 * Transmit-enable modes: None or RTS_INV, for serial port control.
 */
using System.IO.Ports;
using System.Management;

#pragma warning disable IDE1006 // Naming Styles
public enum TXENMode { None,  RTS_INV }
#pragma warning restore IDE1006 // Naming Styles
