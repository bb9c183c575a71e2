/*
 * Runs a service behind security access. It optionally requests a seed, then optionally runs the
 * seed-key library named by the SKDll1 comm param, and finally sends the target service resolved
 * at construction. The first failing step returns false with its response in Resp, and one
 * RtnGetVal is reused for both sends.
 */
using DorvoRia;
using MileRa.DataModel;
using galvovik;

namespace MileRa.Activity
{
  public class RtnDiagSKGen : IRoutine
  {
    private Service srvc;
    private ECUVariant ecu;
    private Diagroot dr;

    public RtnDiagSKGen(Diagroot dr, string srvc, string par)
    {
      this.dr = dr;
      ecu = dr.ActiveECU.GetECU();
      this.srvc = Service.Get(ecu, srvc, par);
    }

    public override bool ExecSync(CommSession sess)
    {
      RtnGetVal r = new RtnGetVal();
      cCommParam reqseed = ecu.GetCommParam(eCommParamType.ReqSeed);
      if (reqseed != null)
      {
        if (!ExecRtn(r, sess, Service.Get(ecu, reqseed.Service, reqseed.RequestParam)))
        {
          Resp = r.Resp; return false;
        }
      }

      cCommParam dll = ecu.GetCommParam(eCommParamType.SKDll1);
      if (dll != null)
      {
        SeedKeyLoader skl = new SeedKeyLoader();
        skl.LoadDll(dll);
        if (!skl.Execute(dr, out _, out var resp))
        {
          Resp = resp;
          return false;
        }
      }

      bool ret = ExecRtn(r, sess, srvc);
      Resp = r.Resp;
      return ret;
    }
  }
}
