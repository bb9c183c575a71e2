/*
 * Wraps the single server endpoint cfg.BaseURL. Each request is a small JSON command encoded with
 * Crypt.B64Enc and POSTed as form field 'c', and the reply is B64-decoded JSON parsed into
 * WebResp. The id sent with every request is static and set only by GetLic, so all instances share
 * it.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;

namespace Dalverel.AutoUpdate
{

    public class WebLink
    {
        BlCfg cfg;
        public WebResp Resp;
        public WebLink(BlCfg cfg)
        {
            this.cfg = cfg;
            // hid is static, so HD.GetIntSno runs once per process, for the first WebLink.
            if(hid == "")
                hid = HD.GetIntSno();
        }

        static string id;

        /// <summary>
        /// Returns null on any failure except a thread abort. A reply without an 'o' payload still
        /// yields a license marked both valid and expired; a payload is parsed over those defaults.
        /// </summary>
        public Lic GetLic(string p)
        {
            try
            {
                id = "AIBPC" + Hash.GetHash(Encoding.ASCII.GetBytes((hid + p)));
                Resp = Get("lic", p);
                if (Resp == null)
                    return null;

                var lic = new Lic();
                lic.IsValid = true;
                lic.Expired = true;
                
                lic.ServerDate = ParseDate(Resp.d).ToLocalTime();
                if (Resp.o == "")
                    return lic;
                lic.ParseJson(null, Encoding.ASCII.GetString(Crypt.B64Dec(Resp.o)));
                return lic;
            }
            catch(ThreadAbortException){ throw; }
            catch { return null; }
        }

        /// <summary>
        /// Expects seven comma-separated integers: year, month, day, hour, minute, second, plus
        /// extra seconds added on top.
        /// </summary>
        DateTime ParseDate(string d)
        {
            string[] p = d.Split(',');
            DateTime dt = new DateTime(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]),
                int.Parse(p[3]), int.Parse(p[4]), int.Parse(p[5]));
            return dt.AddSeconds(int.Parse(p[6]));
        }
        static string hid = "";

        public byte[] GetFile(string f)
        {
            Resp = Get("gf", f);
            if (Resp == null)
                return null;
            if (Resp.o == "")
                return null;

            // Files use the fixed salt 0x55, so their contents need not start with '{'.
            var b = Crypt.B64Dec(Resp.o, 0x55);
            return b;
        }

        public WebResp Get(string cmd, string p)
        {
            try
            {
                var s = "{\"c\":\"" + cmd + "\"";
                s += ",\"id\":\"" + id + "\"";
                s += ",\"p\":\"" + p + "\"";
                s += "}";
                string d = Crypt.B64Enc(Encoding.ASCII.GetBytes(s));

                var cli = new WebClient {Credentials=cfg.Cred};
                string uri = cfg.BaseURL;
                cli.Headers.Add("Content-Type:application/x-www-form-urlencoded");
                string r = cli.UploadString(uri, "POST", "c=" + d);

                var rb = Crypt.B64Dec(r, 0);
                var res = Encoding.ASCII.GetString(rb);
                var resp = new WebResp();
                resp.ParseJson(null, res);
                return resp;
            }
            catch (Exception ex)
            {
                Debug.Print(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// An empty reply throws, so a caller's retry loop treats it as a failed download.
        /// </summary>
        public void DownloadFile(string srv, string loc)
        {
            var r = GetFile(srv);
            if (r == null)
                throw new ExecutionEngineException();
            File.WriteAllBytes(loc, r);

            if(File.Exists(loc))
            {
                var f = new FileStream(loc, FileMode.Open, FileAccess.Read);
                f.Close();
            }
        }
    }
}
