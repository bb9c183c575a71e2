/*
 * Holds settings for special service routines, each filled from a JSON-like string after its
 * single quotes are turned into double quotes. Also parses the comma-separated parameter strings
 * of actuator tests and adjustments. Actuator and Adjustment copy their members from a cActuator
 * and choose a parser by the Routine name. Parse failures come back as InvalidDataEntryException
 * tagged with the mnemonic. In the actuator strings the first field picks the layout: a bare
 * service name fills all four service slots, while a "service:value" pair means each field carries
 * its own service.
 */
using DorvoRia;
using System;
using System.Text;

namespace MileRa.DataModel
{
    /// <summary>
    /// CaseNo is the routine's own case number, not a list position; the default list starts with
    /// case 7.
    /// </summary>
    public class SplFnDPF_Case : DiagElement
    {
        public string CaseName { get; set; }
        public int CaseNo { get; set; }
        public string[] Dyns { get; set; }
    }

    public class SplFnDPF_Param : DiagElement
    {
        public string DiagSession { get; set; }
        public string SKDll { get; set; }
        public SplFnDPF_Case[] Cases { get; set; }
        public string[] Dyns { get; set; }
        public string WriteSrvc { get; set; }
        public int CodeLen { get; set; }

        /// <summary>
        /// A null s throws a NullReferenceException at Replace, because null passes the empty
        /// check. An empty s fills DiagSession, Cases and Dyns with built-ins. SKDll and WriteSrvc
        /// then stay null and CodeLen stays 0.
        /// </summary>
        public SplFnDPF_Param(string s)
        {
            if (s != "")
            {
                // Every apostrophe becomes a double quote, including any inside a value, so values
                // cannot hold a literal apostrophe.
                ParseJson("", s.Replace('\'', '\"'));
            }
            else
            {
                DiagSession = "";
                Cases = new SplFnDPF_Case[]
                {
                    new SplFnDPF_Case{ CaseName= "Readout of values from the ECU", CaseNo= 7},
                    new SplFnDPF_Case{ CaseName= "ECU replacement without value transfer", CaseNo=1},
                    new SplFnDPF_Case{ CaseName= "ECU replacement with value transfer", CaseNo=2},
                    new SplFnDPF_Case{ CaseName= "Particulate filter replacement", CaseNo=3},
                    new SplFnDPF_Case{ CaseName= "Oxidation catalyst replacement", CaseNo=17},
                    new SplFnDPF_Case{ CaseName= "Reset values for monitoring efficiency", CaseNo=15}
                };

                Dyns = new string[]
                {
                    "DPFPFltLd_facPOpOilAshSum_mp",
                    "DPFPFltRgn_lSum_mp",
                    "DPFPFltRgn_tiTmrLstRgn_mp",
                    "DPFPFltRgn_tiOp_mp",
                    "DPFPFltLd_tiOpPFltEEP_mp",
                    "DPFPFltLd_mOilAshEGSum",
                    "DPFPFltRgn_qFlTot_mp",
                    "DPFPFltLd_mSotSimNoCont",
                    "DPFPFltLd_mSotSimCont",
                    "DPFPFltRgn_qFl_mp",
                    "DPFPFltRgn_ctRgnSuc",
                    "DPFPFltRgn_ctRgnDem_mp",
                    "DPFPFltRgn_stRgnNoCmpln",
                    "DPFPFltRgn_stPrvRgnEEP_mp",
                    "DPFPFltRgn_ctRgnSucPart",
                    "DPFPFltLd_facCatCritDrvCyclEEP",
                    "DPFPFltRgn_rTimeRgn",
                    "DPFPFltRgn_tiTmrLckRgn",
                    "DPFPFltRgn_lLckRgn",
                    "DPFPFlt_mSotSimRgnEndEEP_mp",
                    "DPFPFltRgn_tiWaitSum_mp",
                    "DPFPFltLd_facFstLd",
                    "DPFPFlt_cntrRgnDmdDrvr",
                    "DPFPFlt_cntrRgnDmdDrvrOilChg",
                    "DPFPFltRgn_numSot_mp Value",
                    "DPFPFltRgn_lSumRefDeepRgn",
                    "DPFPFltRgn_qFlRefDeepRgn",
                    "DPFPFltRgn_tiOpRefDeepRgn"
                };
            }
        }
    }

    /// <summary>
    /// FrameLen is 8 unless the parsed JSON supplies another value.
    /// </summary>
    public class SplFnC3i_Param : DiagElement
    {
        public int FrameLen { get; set; } = 8;
        public string Image { get; set; }
        public int InjCount { get; set; }
        public string SKDll { get; set; }
        public string DiagSession { get; set; }
        public string Read { get; set; }
        public string Write { get; set; }
        public string CodeLen { get; set; }
        public readonly int iCodeLen;

        public SplFnC3i_Param(string s)
        {
            ParseJson("", s.Replace('\'', '\"'));
            // Runs before the CodeLen conversion below.
            ThrowOnNull(this);
            // int.Parse throws FormatException for non-numeric CodeLen and ArgumentNullException
            // when CodeLen is null, so construction fails rather than leaving iCodeLen at 0.
            iCodeLen = int.Parse(CodeLen);
        }
    }

    public class SplFnEvacFill_Param : DiagElement
    {
        public string Actuator { get; set; }
        public string PreCond { get; set; }
        public string DynVals { get; set; }
        public string Ident { get; set; }
        public string Result { get; set; }
        public string Delay { get; set; }
        public string SKDll { get; set; }
        public string DiagSession { get; set; }
        public string Adjustment { get; set; }
        public string Parameter { get; set; }

        public SplFnEvacFill_Param(string s)
        {
            // Only the quote swap and parse are done here; fields the JSON leaves out remain null.
            ParseJson("", s.Replace('\'', '\"'));
        }
    }

    public class SplFnEOL_Param : DiagElement
    {
        public string Actuator { get; set; }
        public string PreCond { get; set; }
        public string DynVals { get; set; }
        public string Adjustment { get; set; }
        public string Ident { get; set; }
        public string Result { get; set; }
        public string Delay { get; set; }
        public string SKDll { get; set; }
        public string DiagSession { get; set; }
        public string Act_precond { get; set; }
        public string Parameter { get; set; }

        public SplFnEOL_Param(string s)
        {
            // As with the other routine settings, nothing is checked after parsing, so absent
            // fields remain null.
            ParseJson("", s.Replace('\'', '\"'));
        }
    }

    public class SplFnSPCS_Param : DiagElement
    {
        public string Actuator { get; set; }
        public string PreCond { get; set; }
        public int InjCount { get; set; }
        public int ArrCount { get; set; }
        public string MDP { get; set; }
        public string Delay { get; set; }
        public string SKDll { get; set; }

        public SplFnSPCS_Param(string s)
        {
            // InjCount and ArrCount stay 0 when the JSON does not set them.
            ParseJson("", s.Replace('\'', '\"'));
        }
    }

    public class SplFnGenRtn_Param : DiagElement
    {
        public string Image { get; set; }
        public string Text { get; set; }
        public string Actuator { get; set; }
        public string PreCond { get; set; }
        public string DynVals { get; set; }
        public string Result { get; set; }
        public string Delay { get; set; }
        public string SKDll { get; set; }
        public string DiagSession { get; set; }

        public SplFnGenRtn_Param(string s)
        {
            // The same quote swap as the other settings applies, so Text cannot contain an
            // apostrophe.
            ParseJson("", s.Replace('\'', '\"'));
        }
    }

    /// <summary>
    /// Base for parsed routine parameters. Services has four slots that the parsers below fill as
    /// start, stop, result and monitor service. A slot a layout does not use stays null. Res can
    /// only be set through ParseRes.
    /// </summary>
    public abstract class IRoutineParam : DiagElement
    {
        public readonly string[] Services = new string[4];
        public string Start { get; protected set; }
        public string Res { get; private set; }

        //The value used as the reply for RES sent from HwLib
        public string ResVal { get; protected set; }

        //The value used in the UI
        public string UIParam;

        /// <summary>
        /// Run time in ms of the timer forms, parsed from the routine string or set by the routine
        /// that runs it (RtnActuator's set-time, EOL and two-actuator variants), so it is writable
        /// on every form; 0 on the forms without a timer.
        /// </summary>
        public uint Timer;
        /// <summary>
        /// Second run time in ms, used by the two-actuator variant.
        /// </summary>
        public uint Timer2;
        /// <summary>
        /// Multiplier from a set time (Actuator.time) to ms: the last field of the `_new` timer
        /// form, 1 on every other form.
        /// </summary>
        public uint conv = 1;

        /// <summary>
        /// conv has the form "m:c" and gives the linear value v*m + c. For example, conv "0.5:-40"
        /// and v "100" give 100*0.5 - 40 = 10. A conv without ':' throws IndexOutOfRangeException,
        /// and m and c are read with '.' as the decimal point in any culture, v in the current one.
        /// </summary>
        public static double ApplyConv(string conv, string v)
        {
            string[] p = conv.Split(':');
            double m = Double.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture);
            double c = Double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture);

            return Double.Parse(v) * m + c;
        }

        /// <summary>
        /// The long from GetEnumNumber is widened to double so both conversions return the same
        /// type.
        /// </summary>
        public static double ApplyEnum(DynVal d, string v)
        {
            return d.Ecu.GetEnumNumber(d.Enum, v);
        }

        /// <summary>
        /// parts[idx] becomes Res and parts[idx+1], if present, becomes ResVal. For example,
        /// ["31","RES","5"] with idx 1 gives Res "RES" and ResVal "5". When the value is absent,
        /// ResVal keeps its previous value, null for a new object.
        /// </summary>
        protected void ParseRes(string[] parts, int idx)
        {
            if (parts.Length > 1 + idx)
                ResVal = parts[1 + idx];

            Res = parts[0 + idx];
        }

        /// <summary>
        /// Only "#VIN" is handled: its text is encoded as ASCII, where characters outside ASCII
        /// become '?', and passed to GetHex. Every other type returns "0".
        /// </summary>
        public static string ApplySplConv(string splType, string v)
        {
            switch (splType)
			{
                case "#VIN":
                    byte[] b = Encoding.ASCII.GetBytes(v);
                    return GetHex(b);
			}

            return "0";

        }

    }

    public class Actuator_START_STOP_TIMER_RES_Param : IRoutineParam
    {
        public readonly string Stop;

        /// <summary>
        /// Shared layout, five fields: "svc,start,stop,res[:val],timer". Per-field layout, four
        /// fields: "svc0:start,svc1:stop,svc2:res[:val],timer". In the per-field layout,
        /// Services[3] stays null.
        /// </summary>
        public Actuator_START_STOP_TIMER_RES_Param(string param)
        {
            var p = param.Split(',');
            var q = SplitTrim(p[0], ':');
            if (q.Length == 1)
            {
                //Validate the number of parameters
                if (p.Length != 5)
                    throw new InvalidDataEntryException("E5: Invalid No of Params:Actuator_START_STOP_TIMER_RES_Param");

                //All services are the same
                for (int i = 0; i < Services.Length; i++)
                    Services[i] = q[0];

                Start = p[1];
                Stop = p[2];
                // In the shared layout the result field starts at its own name, so ParseRes reads
                // from index 0.
                ParseRes(SplitTrim(p[3], ':'), 0);

                Timer = (uint)ParseInt(p[4]);
            }
            else
            {
                //Validate the number of parameters
                if (p.Length != 4)
                    throw new InvalidDataEntryException("E7: Invalid No of Params:Actuator_START_STOP_TIMER_RES_Param");

                Services[0] = q[0];
                Start = q[1];
                q = SplitTrim(p[1], ':');

                Services[1] = q[0];
                Stop = q[1];
                q = SplitTrim(p[2], ':');

                Services[2] = q[0];
                // The result service takes index 0 here, so the name and optional value are read
                // from index 1.
                ParseRes(q, 1);
                Timer = (uint)ParseInt(p[3]);
            }
        }
    }

    /// <summary>
    /// Same two layouts as Actuator_START_STOP_TIMER_RES_Param, but the last field is read into
    /// conv instead of Timer. This constructor leaves Timer and Timer2 at 0.
    /// </summary>
    public class Actuator_START_STOP_TIMER_RES_Param_new : IRoutineParam
    {
        public readonly string Stop;

        public Actuator_START_STOP_TIMER_RES_Param_new(string param)
        {
            var p = param.Split(',');
            var q = SplitTrim(p[0], ':');
            if (q.Length == 1)
            {
                //Validate the number of parameters
                if (p.Length != 5)
                    throw new InvalidDataEntryException("E5: Invalid No of Params:Actuator_START_STOP_TIMER_RES_Param");

                //All services are the same
                for (int i = 0; i < Services.Length; i++)
                    Services[i] = q[0];

                Start = p[1];
                Stop = p[2];
                ParseRes(SplitTrim(p[3], ':'), 0);

                // A last field that ParseInt rejects gives conv 1 instead of aborting
                // construction.
                try
                {
                    conv = (uint)ParseInt(p[4]);
                }
                catch
                {
                    conv = 1;
                }
            }
            else
            {
                //Validate the number of parameters
                if (p.Length != 4)
                    throw new InvalidDataEntryException("E7: Invalid No of Params:Actuator_START_STOP_TIMER_RES_Param");

                Services[0] = q[0];
                Start = q[1];
                q = SplitTrim(p[1], ':');

                Services[1] = q[0];
                Stop = q[1];
                q = SplitTrim(p[2], ':');

                Services[2] = q[0];
                ParseRes(q, 1);
                // Same fallback to 1 as in the shared layout.
                try
                {
                    conv = (uint)ParseInt(p[3]);
                }
                catch
                {
                    conv = 1;
                }
            }
        }
    }


    public class Actuator_START_STOP_RES_Param : IRoutineParam
    {
        public readonly string Stop;

        /// <summary>
        /// Like the timer variants but without a timer field: four fields in the shared layout
        /// ("svc,start,stop,res[:val]") and three in the per-field layout.
        /// </summary>
        public Actuator_START_STOP_RES_Param(string param)
        {
            var p = param.Split(',');
            var q = SplitTrim(p[0], ':');

            if (q.Length == 1)
            {
                //Validate the number of parameters
                if (p.Length != 4)
                    throw new InvalidDataEntryException("E9: Invalid No of Params:Actuator_START_STOP_RES_Param");

                //All services are the same
                for (int i = 0; i < Services.Length; i++)
                    Services[i] = q[0];

                Start = p[1];
                Stop = p[2];
                ParseRes(SplitTrim(p[3], ':'), 0);
            }
            else
            {
                //Validate the number of parameters
                if (p.Length != 3)
                    throw new InvalidDataEntryException("E11: Invalid No of Params:Actuator_START_STOP_RES_Param");

                Services[0] = q[0];
                Start = q[1];
                q = SplitTrim(p[1], ':');

                Services[1] = q[0];
                Stop = q[1];
                q = SplitTrim(p[2], ':');

                Services[2] = q[0];
                // In this layout Services[3] is never set and stays null.
                ParseRes(q, 1);
            }
        }
    }

    public class Adjustment_Type1 : IRoutineParam
    {
        public readonly string DynVal;
        public readonly string WriteSrvc;
        public readonly string WriteParam;
        public readonly string Conv;

        /// <summary>
        /// Expects "dynVal,writeSrvc,writeParam,uiParam,conv". Fields beyond the fifth are ignored.
        /// Fewer than five throw E9. Services, Start and Res are not set by this class.
        /// </summary>
        public Adjustment_Type1(string param)
        {
            var p = param.Split(',');
            if (p.Length < 5)
                throw new InvalidDataEntryException("E9: Invalid No of Params:Adjustment_Type1");

            DynVal = p[0].Trim();
            WriteSrvc = p[1].Trim();
            WriteParam = p[2].Trim();
            UIParam = p[3].Trim();
            Conv = p[4].Trim();
        }
    }

    public class Actuator_START_TIMER_RES_Param : IRoutineParam
    {

        /// <summary>
        /// Shared layout, four fields: "svc,start,res[:val],timer". Per-field layout, three fields:
        /// "svc0:start,svc2:res[:val],timer".
        /// </summary>
        public Actuator_START_TIMER_RES_Param(string param)
        {
            var p = param.Split(',');
            var q = SplitTrim(p[0], ':');
            if (q.Length == 1)
            {
                //Validate the number of parameters
                if (p.Length != 4)
                    throw new InvalidDataEntryException("E13: Invalid No of Params:Actuator_START_TIMER_RES_Param");

                //All services are the same
                for (int i = 0; i < Services.Length; i++)
                    Services[i] = q[0];

                Start = p[1];
                ParseRes(SplitTrim(p[2], ':'), 0);
                Timer = (uint)ParseInt(p[3]);
            }
            else
            {
                //Validate the number of parameters
                if (p.Length != 3)
                    throw new InvalidDataEntryException("E15: Invalid No of Params:Actuator_START_TIMER_RES_Param");

                Services[0] = q[0];
                Start = q[1];
                q = SplitTrim(p[1], ':');

                // The result service goes to slot 2, not 1, so each slot keeps the same meaning as
                // in the stop variants; Services[1] stays null.
                Services[2] = q[0];
                ParseRes(q, 1);
                Timer = (uint)ParseInt(p[2]);
            }
        }
    }

    public class Actuator_START_MON_STOP_TIMER_RES_Param : IRoutineParam
    {
        public readonly string Mon;
        public readonly string MonVal;
        public readonly string Stop;

        /// <summary>
        /// Shared layout, six fields: "svc,start,stop,res[:val],mon:monVal,timer". Per-field
        /// layout, five fields, where the fourth is "svc3:mon:monVal" and fills Services[3].
        /// </summary>
        public Actuator_START_MON_STOP_TIMER_RES_Param(string param)
        {
            var p = param.Split(',');
            var q = SplitTrim(p[0], ':');
            if (q.Length == 1)
            {
                //Validate the number of parameters
                if (p.Length != 6)
                    throw new InvalidDataEntryException("E17: Invalid No of Params:Actuator_START_MON_STOP_TIMER_RES_Param");

                //All services are the same
                for (int i = 0; i < Services.Length; i++)
                    Services[i] = q[0];

                Start = p[1];
                Stop = p[2];
                ParseRes(SplitTrim(p[3], ':'), 0);
                q = SplitTrim(p[4], ':');
                Mon = q[0];
                // MonVal is stored as the decimal text of ParseInt's result rather than as
                // written, so every input form gives one normalized string.
                MonVal = ParseInt(q[1]).ToString();
                Timer = (uint)ParseInt(p[5]);
            }
            else
            {
                //Validate the number of parameters
                if (p.Length != 5)
                    throw new InvalidDataEntryException("E19: Invalid No of Params:Actuator_START_MON_STOP_TIMER_RES_Param");

                Services[0] = q[0];
                Start = q[1];
                q = SplitTrim(p[1], ':');

                Services[1] = q[0];
                Stop = q[1];
                q = SplitTrim(p[2], ':');

                Services[2] = q[0];
                ParseRes(q, 1);
                q = SplitTrim(p[3], ':');
                Services[3] = q[0];
                Mon = q[1];
                // The monitor field here has three parts, so a missing monVal throws
                // IndexOutOfRangeException. The Actuator dispatcher reports that as E22.
                MonVal = ParseInt(q[2]).ToString();
                Timer = (uint)ParseInt(p[4]);
            }
        }
    }

    public class Actuator_START_MON_STOP_TIMER_RES_Param_new : IRoutineParam
    {
        public readonly string Mon;
        public readonly string MonVal;
        public readonly string Stop;

        /// <summary>
        /// Same layouts as Actuator_START_MON_STOP_TIMER_RES_Param, except that a bad timer gives 0
        /// instead of an exception. Timer2 is left at 0.
        /// </summary>
        public Actuator_START_MON_STOP_TIMER_RES_Param_new(string param)
        {
            var p = param.Split(',');
            var q = SplitTrim(p[0], ':');
            if (q.Length == 1)
            {
                //Validate the number of parameters
                if (p.Length != 6)
                    throw new InvalidDataEntryException("E17: Invalid No of Params:Actuator_START_MON_STOP_TIMER_RES_Param_new");

                //All services are the same
                for (int i = 0; i < Services.Length; i++)
                    Services[i] = q[0];

                Start = p[1];
                Stop = p[2];
                ParseRes(SplitTrim(p[3], ':'), 0);
                q = SplitTrim(p[4], ':');
                Mon = q[0];
                MonVal = ParseInt(q[1]).ToString();

                // A timer that ParseInt rejects becomes 0, and construction goes on.
                try
                {
                    Timer = (uint)ParseInt(p[5]);
                }
                catch
                {
                    Timer = 0;
                }
            }
            else
            {
                //Validate the number of parameters
                if (p.Length != 5)
                    throw new InvalidDataEntryException("E19: Invalid No of Params:Actuator_START_MON_STOP_TIMER_RES_Param");

                Services[0] = q[0];
                Start = q[1];
                q = SplitTrim(p[1], ':');

                Services[1] = q[0];
                Stop = q[1];
                q = SplitTrim(p[2], ':');

                Services[2] = q[0];
                ParseRes(q, 1);
                q = SplitTrim(p[3], ':');
                Services[3] = q[0];
                Mon = q[1];
                MonVal = ParseInt(q[2]).ToString();
                try
                {
                    Timer = (uint)ParseInt(p[4]);
                }
                catch
                {
                    Timer = 0;
                }
            }
        }
    }

    public class Actuator_START_STOP_SET_Param : IRoutineParam
    {
        public readonly string SET;
        public readonly string Stop;
        public readonly string Conv;

        /// <summary>
        /// Only the per-field layout is accepted, with exactly five fields:
        /// "svc0:start,svc1:stop,svc2:set,uiParam,conv". A first field without ':' throws
        /// IndexOutOfRangeException at q[1]. Services[3] stays null.
        /// </summary>
        public Actuator_START_STOP_SET_Param(string param)
        {
            var p = param.Split(',');

            if (p.Length != 5)
                throw new InvalidDataEntryException("E19: Invalid No of Params:Actuator_START_STOP_SET_Param");

            var q = SplitTrim(p[0], ':');
            Services[0] = q[0];
            Start = q[1];
            q = SplitTrim(p[1], ':');

            Services[1] = q[0];
            Stop = q[1];
            q = SplitTrim(p[2], ':');

            Services[2] = q[0];
            SET = q[1];
            UIParam = p[3].Trim();
            Conv = p[4].Trim();
        }
    }

    /// <summary>
    /// Its parser is built anew from Param on each GetRoutineParam call. Nothing is cached.
    /// </summary>
    public class Adjustment : cActuator
    {
        public Adjustment(cActuator src)
        {
            MemberCopy(src);
        }

        /// <summary>
        /// Adjustment_Type1 is the only known routine, and any other Routine name returns null.
        /// Data errors are rethrown with the mnemonic appended; all other errors are logged and
        /// reported as E22.
        /// </summary>
        public Adjustment_Type1 GetRoutineParam()
        {
            try
            {
                switch (Routine)
                {
                    case "Adjustment_Type1":
                        return new Adjustment_Type1(Param);
                }
            }
            catch (InvalidDataEntryException ex)
            {
                throw new InvalidDataEntryException(ex.Message + " in Adjustment: " + Mnemonic);
            }
            catch (Exception ex)
            {
                DBG.LogEx(this, ex);
                throw new InvalidDataEntryException("E22: Invalid parameter for Actuator: " + Mnemonic);
            }

            return null;
        }
    }

    public class Actuator : cActuator
    {
        public string Result;
        /// <summary>
        /// Starts as "Not Tested" until something else sets it.
        /// </summary>
        public string Status = "Not Tested";
        public System.Collections.Generic.List<string> time= new System.Collections.Generic.List<string>();
        public Actuator(cActuator src)
        {
            MemberCopy(src);
        }

        /// <summary>
        /// Picks the parser by exact Routine name and returns null for an unknown one. Each call
        /// parses Param again. A data error such as "E5: Invalid No of Params:..." comes back as
        /// the same text plus " in Actuator: " and the mnemonic.
        /// </summary>
        public IRoutineParam GetRoutineParam()
        {
            try
            {
                switch (Routine)
                {
                    case "Actuator_START_STOP_RES":
                        return new Actuator_START_STOP_RES_Param(Param);
                    case "Actuator_START_TIMER_RES":
                        return new Actuator_START_TIMER_RES_Param(Param);
                    case "Actuator_START_STOP_TIMER_RES":
                        return new Actuator_START_STOP_TIMER_RES_Param(Param);
                    case "Actuator_START_MON_STOP_TIMER_RES":
                        return new Actuator_START_MON_STOP_TIMER_RES_Param(Param);
                    case "Actuator_START_MON_STOP_TIMER_RES_new":
                        return new Actuator_START_MON_STOP_TIMER_RES_Param_new(Param);
                    case "Actuator_START_STOP_TIMER_RES_new":
                        return new Actuator_START_STOP_TIMER_RES_Param_new(Param);
                    case "Actuator_START_STOP_SET":
                        return new Actuator_START_STOP_SET_Param(Param);
                }
            }
            catch (InvalidDataEntryException ex)
            {
                // Keeps the parser's error code and adds which actuator failed.
                throw new InvalidDataEntryException(ex.Message + " in Actuator: " + Mnemonic);
            }
            catch (Exception ex)
            {
                DBG.LogEx(this, ex);
                // Other errors, such as an index out of range from a short field, are logged and
                // replaced by one E22 message.
                throw new InvalidDataEntryException("E22: Invalid parameter for Actuator: " + Mnemonic);
            }

            return null;
        }
    }
}
