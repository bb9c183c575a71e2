/*
 * Contract for a byte collector that raises Changed when its data updates.
 */
using System;
using MileRa.WLOBD;

public interface IDataCollection
{
    void Add(byte[] bytes);
    object GetData();

    event Action<IDataCollection> Changed;
}
