/*
 * Declares the OnData callback, which passes a SerPort sender and its IDataCollection.
 */
using System.IO.Ports;
using MileRa.WLOBD;

internal delegate void OnData(SerPort sender, IDataCollection data);
