/// <summary>
/// What HWSel.LoadPlugin creates by name in this plug-in: the SELLANIX hardware layer.
/// </summary>
public class Factory
{
    public galvovik.IHwLayer GetInst()
    {
        return MileRa.WLOBD.SellaNix.GetInst();
    }
}
