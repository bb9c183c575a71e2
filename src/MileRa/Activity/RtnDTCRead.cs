/*
 * Reads diagnostic trouble codes and their environment data. RtnDTCRead sends the configured or
 * history read service and parses the payload by the ECU's DTC ReadType into (code, description,
 * status) rows. It adds one placeholder row for a negative response or an empty list.
 * RtnDTCReadEnv turns one code back into a number, builds the environment request from it, and
 * maps payload bytes onto the configured environment values. GetPCode and DecodePCode convert
 * between two code bytes and the letter-prefixed code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DorvoRia;
using MileRa.DataModel;
using galvovik;

namespace MileRa.Activity
{
	public class RtnDTCReadEnv : IRoutine
	{
		public Tuple<string, string, string>[] Result;
		private string code;
		private bool isHistory;

		public RtnDTCReadEnv(string c, bool isHistory)
		{
			code = c;
			this.isHistory = isHistory;
		}

		public override bool ExecSync(CommSession sess)
		{
			ECUVariant v = sess.ECU.GetECU();
			Service s = null;

			switch (v.DTCConfig.EnvReadType)
			{
				case "Type2":
					{
						string[] ss = code.Split('_');
						// Type2 codes carry a suffix: "P0123_0A" becomes "$01230A". Type1 passes
						// the number in decimal instead: "C0123" gives "16675".
						string p = "$" + RtnDTCRead.DecodePCode(ss[0]).ToString("X04") + ss[1];
						s = isHistory
							? sess.GetHistService(1, p)
							: Service.Get(v, v.DTCConfig.EnvReadServices, p);
						break;
					}
				case "Type1":
				default:
					{
						s = isHistory
							? sess.GetHistService(1, RtnDTCRead.DecodePCode(code).ToString())
							: Service.Get(v, v.DTCConfig.EnvReadServices, RtnDTCRead.DecodePCode(code).ToString());
						break;
					}
			}

			List<Tuple<string, string, string>> res = new List<Tuple<string, string, string>>();
			// A missing history entry gives an empty result that still counts as success.
			if (s == null)
			{
				Result = res.ToArray();
				return true;
			}

			ECUResponse r = sess.ExecService(s);
			if (!r.IsPositive) return false;

			DTCConfig c = new DTCConfig(v.DTCConfig, v);
			DynVal[] envDyns = c.GetEnvDynList(code);
			if (envDyns == null) return false;
			if (envDyns.Length < 1) return false;

			int l = s.ResByteConfig.iBytePos;
			for (int k = 0; k < envDyns.Length; k++)
			{
				DynVal dv = envDyns[k];
				if (dv == null) continue;
				// Values come from consecutive bytes starting at the response byte position. With
				// iBytePos 3, the third value (k 2) reads offset 5 if the payload is long enough;
				// otherwise it is listed with its current value. Null entries are skipped but
				// still use up their offset.
				if (r.Payload.Length > l + k) dv.Apply(r.Payload, l + k, false);
				res.Add(new Tuple<string, string, string>(dv.DispText, dv.Value, dv.Unit));
			}
			Result = res.ToArray();
			return true;
		}
	}

	public class RtnDTCRead : IRoutine
	{
		private bool isHistory;

		internal Tuple<string, string, string>[] Result;
		private cDTCConfig cfg;

		public RtnDTCRead(bool isHistory = false)
		{
			this.isHistory = isHistory;
		}

		public override bool ExecSync(CommSession sess)
		{
			cfg = sess.ECU.GetECU().DTCConfig;
			switch (cfg.ReadType)
			{
				case "Type3":
					{
						Service s = isHistory ? sess.GetHistService(0, "") : Service.Get(sess.ECU.GetECU(), cfg.ReadServices, "");
						ECUResponse r3 = sess.ExecService(s);
						Result = ParseType3(s, r3);
						break;
					}
				case "Type2":
					{
						Service s = isHistory ? sess.GetHistService(0, "") : Service.Get(sess.ECU.GetECU(), cfg.ReadServices, "");
						ECUResponse r2 = sess.ExecService(s);
						Result = ParseType2(s, r2);
						break;
					}
				case "Type1":
					{
						Service s = isHistory ? sess.GetHistService(0, "") : Service.Get(sess.ECU.GetECU(), cfg.ReadServices, "");
						ECUResponse r1 = sess.ExecService(s);
						Result = ParseType1(s, r1);
						break;
					}
				// An unknown ReadType is an authoring error. For known types the method returns
				// true, and failures are reported as rows in Result.
				default: throw new InvalidDataEntryException("Error in DTC Authoring");
			}
			return true;
		}

		private Tuple<string, string, string>[] ParseType1(Service s, ECUResponse r)
		{
			List<Tuple<string, string, string>> res = new List<Tuple<string, string, string>>();
			if (!r.IsPositive)
			{
				res.Add(new Tuple<string, string, string>("----", "DTC Reading Error: " + NegResp.Translate(r), ""));
				return res.ToArray();
			}
			byte[] pl = r.Payload;
			// Records are 4 bytes long from offset 3: code in bytes 0-1, status in byte 3, byte 2
			// unused here. An 11-byte payload yields records at 3 and 7.
			for (int i = 3; i < pl.Length - 3; i += 4)
			{
				string pcode = GetPCode(pl[i], pl[i + 1]);
				// The bytes FF FF format as U3FFF and end the list.
				if (pcode == "U3FFF") { break; }
				res.Add(new Tuple<string, string, string>(pcode, cfg.GetDesc(pcode), GetStatus(pl[i + 3])));
			}
			if (res.Count == 0) res.Add(new Tuple<string, string, string>(" ", "No DTCs", ""));
			return res.ToArray();
		}

		private Tuple<string, string, string>[] ParseType2(Service s, ECUResponse r)
		{
			List<Tuple<string, string, string>> res = new List<Tuple<string, string, string>>();
			if (!r.IsPositive)
			{
				res.Add(new Tuple<string, string, string>("----", "DTC Reading Error: " + NegResp.Translate(r), ""));
				return res.ToArray();
			}
			byte[] pl = r.Payload;
			for (int i = 3; i < pl.Length - 3; i += 4)
			{
				// Byte 2 becomes a hex suffix, e.g. "P0123_0A", the form RtnDTCReadEnv splits on
				// '_'.
				string pcode = GetPCode(pl[i], pl[i + 1]) + "_" + pl[i + 2].ToString("X02");
				if (pcode == "U3FFF_FF") { break; }
				res.Add(new Tuple<string, string, string>(pcode, cfg.GetDesc(pcode), GetStatus(pl[i + 3])));
			}
			if (res.Count == 0)
			{
				res.Add(new Tuple<string, string, string>(" ", "No DTCs", ""));
				return res.ToArray();
			}
			return res.ToArray();
		}

		private Tuple<string, string, string>[] ParseType3(Service s, ECUResponse r)
		{
			List<Tuple<string, string, string>> res = new List<Tuple<string, string, string>>();
			if (!r.IsPositive)
			{
				res.Add(new Tuple<string, string, string>("----", "DTC Reading Error: " + NegResp.Translate(r), ""));
				return res.ToArray();
			}
			byte[] pl = r.Payload;
			int ln = s.ResByteConfig.iBitLen / 8;
			if (ln <= 0) throw new InvalidDataEntryException("DTC ResByteConfig.iBitLen is 0");
			// Record size comes from the response bit length: iBitLen 24 gives 3-byte records.
			// With iBytePos 3 and a 9-byte payload, records start at 3 and 6. Status is read only
			// from records longer than two bytes.
			for (int i = s.ResByteConfig.iBytePos; i <= pl.Length - ln; i += ln)
			{
				string pcode = GetPCode(pl[i], pl[i + 1]);
				if (pcode == "U3FFF") { break; }
				res.Add(new Tuple<string, string, string>(pcode, cfg.GetDesc(pcode), ln > 2 ? GetStatus(pl[i + 2]) : ""));
			}
			if (res.Count == 0) res.Add(new Tuple<string, string, string>(" ", "No DTCs", ""));
			return res.ToArray();
		}

		private string GetStatus(byte v)
		{
			// Only the lowest set bit among the low four is reported, so 0x0C gives "DTC4".
			if ((v & 1) > 0) return "DTC1";
			if ((v & 2) > 0) return "DTC2";
			if ((v & 4) > 0) return "DTC4";
			if ((v & 8) > 0) return "DTC8";
			return "";
		}

		public static int DecodePCode(string code)
		{
			// An unparsable number gives 0 whatever the prefix. Example: "C0123" gives 0x123 +
			// 0x4000 = 0x4123. Any letter other than P, C or B adds 0xC000.
			if (!int.TryParse(code.Substring(1), NumberStyles.HexNumber, null, out var res)) return 0;
			switch (code[0])
			{
				case 'P': return res;
				case 'C': return res + 0x4000;
				case 'B': return res + 0x8000;
				default: return res + 0xC000;
			}
		}

		public static string GetPCode(byte v1, byte v2)
		{
			// The top two bits of v1 pick the letter and the remaining 14 bits the number, so 0x41
			// 0x23 gives "C0123".
			string num = (v1 * 256 + v2 & 0x3FFF).ToString("X04");
			switch (v1 >> 6)
			{
				case 0: return "P" + num;
				case 1: return "C" + num;
				case 2: return "B" + num;
				default: return "U" + num;
			}
		}
	}
}
