/*
 * Reads and writes one code per injector in an ECU. Init resolves the view's routine and
 * parameters, loads an optional seed-key library and does a first Reload. Reload opens the
 * diagnostic session, runs seed-key when configured and decodes every injector's code in the
 * layout chosen by the routine type. Write repeats those first two steps, then encodes the user's
 * codes into request bytes, taking unselected injectors from the strings cached by the last read.
 * IsLocked is set while a transfer runs and cleared before each return. Type1 and Type3 store one
 * character per byte through Map1, while Type2 packs seven 5-bit Map2 characters into five bytes.
 */
using System;
using System.Linq;
using System.Text;
using DorvoRia;
using galvovik;
using MileRa.Activity;
using MileRa.DataModel;


namespace MileRa.UIFlow
{
    public abstract class IViewC3i : IUIView
    {
        Diagroot dr;
        int InjCount;
        /// <summary>
        /// Parsed view parameters: DiagSession, Read and Write are split on ':' into a service name
        /// and an optional argument, while InjCount, iCodeLen and FrameLen size the codes and place
        /// them in the bytes.
        /// </summary>
        SplFnC3i_Param param;
        /// <summary>
        /// Comm parameter named by the view's SKDll setting; when it is null, both Reload and Write
        /// skip the seed-key step.
        /// </summary>
        cCommParam skDllParam;

        /// <summary>
        /// Selects the byte layout; Reload accepts Type1, Type2 and Type3 and reports any other
        /// value as invalid.
        /// </summary>
        private string RtnType;
        SeedKeyLoader SKDll;

        /// <summary>
        /// Codes from the last read, updated after successful Type2 and Type3 writes; those writes
        /// take unselected injectors from here, so writing one injector keeps the others' codes.
        /// </summary>
        string[] cachedStr;
        /// <summary>
        /// Whole Type3 read response and the position of its first code; a Type3 Write copies its
        /// leading request bytes from these, so a Type3 Reload has to run first.
        /// </summary>
        byte[] cachedBytes;
        int cachedOffset;
        /// <summary>
        /// Both alphabets have 32 characters, so every 5-bit value selects exactly one character
        /// and every character maps back to a 5-bit index.
        /// </summary>
        const string Map1 = "0123456789ABCDEFGHJKLMNPRSTUWXYZ";
        const string Map2 = "ABCDEFGHIKLMNOPRSTUVWXYZ12345678";

        public abstract View Content { get; }
        /// <summary>
        /// Called with null data when a session, seed-key or read step fails, and with the codes
        /// plus "Success" once a read or write completes.
        /// </summary>
        public abstract void UpdateFields(string[] data, string err);

        public abstract void InitUI(int count, int codeLen, string imagePath);

        public bool IsLocked { get; private set; }
        public View SubList { get { return new View() { ViewType = ViewType.Default }; } }
        public View MainList { get { return new View() { ViewType = ViewType.Default }; } }

        public event UIEventHandler UIEvent = delegate { };

        /// <summary>
        /// Act1 re-reads all codes; Act2 expects a tuple of the selected injector, 1-based with 0
        /// or less meaning all, and the codes to write.
        /// </summary>
        public void HandleActivity(UIEvent ev, object data)
        {
            switch (ev)
            {
                case MileRa.UIFlow.UIEvent.Act1:
                    Reload();
                    break;
                case MileRa.UIFlow.UIEvent.Act2:
                    Tuple<int, string[]> t = (Tuple<int, string[]>)data;
                    try
                    {
                        Write(t.Item1, t.Item2);
                    }
                    catch (Exception e) when (e is InvalidDataEntryException || e is IndexOutOfRangeException)
                    {
                        UpdateFields(t.Item2, "Write Err:" + e.Message);
                        IsLocked = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Must run before Reload or Write, since it sets dr, param, RtnType and the seed-key state
        /// that both rely on.
        /// </summary>
        public void Init(DataModel.Diagroot dr, object view)
        {
            this.dr = dr;            
            var ecu = dr.ActiveECU.GetECU();
            var f = ecu.GetSplFunc(view.ToString());
            RtnType = f.RoutineParam;
#region Param
            param = new SplFnC3i_Param(f.ViewParam);
#endregion

            SKDll = new SeedKeyLoader();
            skDllParam = ecu.GetCommParam(param.SKDll);
            if(skDllParam != null)
                SKDll.LoadDll(skDllParam);
            InjCount = param.InjCount;
            InitUI(InjCount, param.iCodeLen, dr.GetImagePath(param.Image));
            Reload();            
        }

        public void Reload()
        {
            IsLocked = true;
            CommSession s = ECUSession.GetSession(dr.ActiveECU);
            var ecu = dr.ActiveECU.GetECU();
            // DiagSession must have exactly two ':'-separated parts such as "name:arg"; anything
            // else throws before any request is sent.
            string[] sa = param.DiagSession.Split(':');
            if(sa.Length != 2) throw new DorvoRia.InvalidDataEntryException("E28: C3i-Diag Service");
            // The diagnostic session is opened first, and on failure no code is read.
            var red = new RtnGenSendRecv() {Param = new RoutineParam(){ FF = s.ECU.FF, Service = Service.Get(ecu, sa[0], sa[1])} };           
            if (!red.ExecSync(s))
            {
                UpdateFields(null, "StartDiag Err: " + red.Resp.Result);
                IsLocked = false;
                return;
            }
            else
            {
                string val;
                ECUResponse resp;
                // The seed-key step only runs when the comm parameter was found in Init; its
                // failure text is shown as the error.
                if(skDllParam != null)
                    if (!SKDll.Execute(dr, out val, out resp))
                    {
                        UpdateFields(null, val);
                        IsLocked = false;
                        return;
                    }

                string[] inj = new string[InjCount];
                sa = param.Read.Split(':');
                // The optional second part of Read is the starting argument: with Read "name:5"
                // and four injectors, Type1 requests arguments 5, 6, 7 and 8; without it,
                // numbering starts at 0.
                uint offset = (uint)(sa.Length > 1 ? DorvoRia.DiagElement.ParseInt(sa[1]) : 0);

                var red2 = new RtnGenSendRecv() {Param = new RoutineParam() { FF = s.ECU.FF } };

                switch (RtnType)
                {
                    // One request per injector, each code decoded from payload byte 3 onward.
                    case "Type1":
                        cachedStr = new string[InjCount];
                        for (int i = 0; i < InjCount; i++)
                        {
                            red2.Param.Service = Service.Get(ecu, sa[0], (offset + i).ToString());
                            if (!red2.ExecSync(s))
                            {
                                UpdateFields(null, "C3iRead Err: " + red2.Resp.Result);
                                IsLocked = false;
                                return;
                            }
                            else
                            {
                                string s1 = GetInjString(red2.Resp.Payload, 3);
                                inj[i] = s1;
                                cachedStr[i] = s1;                                
                            }
                        }
                        break;
                    case "Type2":
                        // The Type2 bit layout always yields and consumes exactly seven
                        // characters, so any other code length is refused.
                        if (param.iCodeLen != 7)
                        {
                            UpdateFields(null, "C3iRead Implemenation Codelen(" + param.iCodeLen + ") is not 7");
                            IsLocked = false;
                            return;
                        }
                        // One response holds every injector; code i starts at byte 3 + i *
                        // FrameLen.
                        red2.Param.Service = Service.Get(ecu, sa[0], offset.ToString());
                        if (!red2.ExecSync(s))
                        {
                            UpdateFields(null, "C3iRead Err: " + red2.Resp.Result);
                            IsLocked = false;
                            return;
                        }
                        else
                        {
                            cachedStr = new string[InjCount];
                            for (int i = 0; i < InjCount; i++)
                            {
                                string s2 = GetInjString2(red2.Resp.Payload, 3 + i * param.FrameLen);
                                inj[i] = s2;
                                cachedStr[i] = s2;                                
                            }
                        }
                       break;
                    case "Type3":
                        red2.Param.Service = Service.Get(ecu, sa[0], offset.ToString());
                        if (!red2.ExecSync(s))
                        {
                            UpdateFields(null, "C3iRead Err: " + red2.Resp.Result);
                            IsLocked = false;
                            return;
                        }
                        else
                        {
                            cachedStr = new string[InjCount];
                            // Keeps the raw payload and the code start taken from the service's
                            // response configuration for a later Type3 write; with iBytePos 3 and
                            // FrameLen 8, injector 2 (i = 1) is read from byte 11.
                            cachedBytes = red2.Resp.Payload;
                            cachedOffset = red2.Param.Service.ResByteConfig.iBytePos;
                            for (int i = 0; i < InjCount; i++)
                            {
                                string s1 = GetInjString(cachedBytes, cachedOffset + i * param.FrameLen);
                                inj[i] = s1;
                                cachedStr[i] = s1;                                
                            }
                        }
                        break;
                    default:
                        UpdateFields(null, "C3iRead Invalid Type: " + RtnType);
                        IsLocked = false;
                        return;
                }
                UpdateFields(inj, "Success");                
                IsLocked = false;                
            }
        }


        /// <summary>
        /// Re-opens the session and runs seed-key like Reload, then encodes data into the Write
        /// service's request; selInj is 1-based, and 0 or less writes every injector.
        /// </summary>
        public void Write(int selInj, string[] data)
        {
            IsLocked = true;
            CommSession s = ECUSession.GetSession(dr.ActiveECU);
            var ecu = dr.ActiveECU.GetECU();
            string[] sa = param.DiagSession.Split(':');
            // Unlike Reload, a DiagSession with a single part passes an empty argument instead of
            // throwing.
            var red = new RtnGenSendRecv() {Param = new RoutineParam() { FF = s.ECU.FF, Service = Service.Get(ecu, sa[0],sa.Length > 1 ? sa[1] : "") }};            
            if (!red.ExecSync(s))
            {
                UpdateFields(null, "StartDiag Err: " + red.Resp.Result);
                IsLocked = false;
                return;
            }
            else
            {
                string val;
                ECUResponse resp;
                if(skDllParam != null)
                    if (!SKDll.Execute(dr, out val, out resp))
                    {
                        UpdateFields(null, val);
                        IsLocked = false;
                        return;
                    }

                sa = param.Write.Split(':');                
                var red2 = new RtnGenSendRecv() { Param = new RoutineParam() { FF = s.ECU.FF}};

                int i;

                switch (RtnType)
                {
                    // Type1 sends one request per written injector: request byte 2 holds the
                    // zero-based index and the code follows from byte 3, so selInj 2 sends only
                    // index 1.
                    case "Type1":                        
                        
                        for (i = 0; i < InjCount; i++)
                        {
                            if (selInj > 0 && (i + 1) != selInj) continue;
                            red2.Param.Service = Service.Get(ecu, sa[0],"");
                            red2.Param.Service.Req[2] = (byte)i;
                            FillInjBytes(data[i], red2.Param.Service.Req, 3);
                            if (!red2.ExecSync(s))
                            {
                                UpdateFields(data, "Write[" + (i + 1) + "] Err:" + red2.Resp.Result);
                                IsLocked = false;
                                return;
                            }
                        }
                        break;
                    case "Type3":
                        red2.Param.Service = Service.Get(ecu, sa[0], "");
                        // Copies bytes from the request's configured start through cachedOffset
                        // out of the last read, so the bytes ahead of the codes match what was
                        // read; the byte at cachedOffset is then overwritten by the first code.
                        int j = red2.Param.Service.ReqByteConfig.iBytePos;
                        for (; j <= cachedOffset; j++)
                        {
                            red2.Param.Service.Req[j] = cachedBytes[j];
                        }
                        // All codes go out in one request, so unselected injectors are re-encoded
                        // from cachedStr to keep their current values.
                        for (i = 0; i < InjCount; i++)
                        {
                            if (selInj > 0 && (i + 1) != selInj)
                                FillInjBytes(cachedStr[i], red2.Param.Service.Req, cachedOffset + i * param.FrameLen);
                            else
                                FillInjBytes(data[i], red2.Param.Service.Req, cachedOffset + i * param.FrameLen);
                        }
                        if (!red2.ExecSync(s))
                        {
                            UpdateFields(data, "Write Err:" + red2.Resp.Result);
                            IsLocked = false;
                            return;
                        }
                        // The cache is changed only after the ECU has accepted the write, and only
                        // for the injectors that were written.
                        for (i = 0; i < InjCount; i++)
                            if (selInj <= 0 || (i + 1) == selInj) cachedStr[i] = data[i];
                        break;
                    case "Type2":     
                        if (param.iCodeLen != 7)
                        {
                            UpdateFields(null, "C3iRead Implemenation Codelen(" + param.iCodeLen + ") is not 7");
                            IsLocked = false;
                            return;
                        }
                        red2.Param.Service = Service.Get(ecu,sa[0], sa[1]);
                        for (i = 0; i < InjCount; i++)
                        {
                            if (selInj > 0 && (i + 1) != selInj)
                                FillInjBytes2(cachedStr[i], red2.Param.Service.Req, 3 + i * param.FrameLen);
                            else
                                FillInjBytes2(data[i], red2.Param.Service.Req, 3 + i * param.FrameLen);
                        }
                        if (!red2.ExecSync(s))
                        {
                            UpdateFields(data, "Write Err:" + red2.Resp.Result);
                            IsLocked = false;
                            return;
                        }
                        for (i = 0; i < InjCount; i++)
                            if (selInj <= 0 || (i + 1) == selInj) cachedStr[i] = data[i];
                        break;                  
                }
                UpdateFields(data, "Success");
                IsLocked = false;
            }
        }

        public void Stop()
        {
        }

        /// <summary>
        /// Each of the iCodeLen bytes from idx gives one character whose Map1 index is the byte's
        /// low five bits: byte 0x2A gives 42 &amp; 0x1F = 10, which is 'A'. A payload too short for
        /// the whole code returns a placeholder text instead of throwing.
        /// </summary>
        public string GetInjString(byte[] b, int idx)
        {
            string s = "";
            if (b.Length < idx + param.iCodeLen) return "-check the service-";
            for (int i = 0; i < param.iCodeLen; i++)
            {
                int nib = b[idx + i] & 0x1F;
                s += Map1[nib].ToString();
            }
            return s;
        }

        /// <summary>
        /// Reverse of GetInjString: writes each character's Map1 index as a whole byte, so the top
        /// three bits become zero and 'A' becomes 10. Throws on a character outside Map1 and,
        /// through the string index, on a code shorter than iCodeLen.
        /// </summary>
        public void FillInjBytes(string inj, byte[] b, int idx)
        {
            for (int i = 0; i < param.iCodeLen; i++)
            {
                char c = inj[i];
                int k = Map1.IndexOf(c);
                if (k < 0) throw new DorvoRia.InvalidDataEntryException("Invalid Char: " + c.ToString()); 
                b[idx + i] = (byte)k;
            }
        }

        /// <summary>
        /// Decodes seven 5-bit characters packed high bit first into five bytes: a Take step emits
        /// Map2[(z + c) &amp; 0x1F], while a step without Take keeps in z the high part of a
        /// character split across two bytes. With byte 0 = 0x0A, 0x0A &gt;&gt; 3 = 1 gives 'B' and
        /// z becomes 0x0A &lt;&lt; 2 = 40; byte 1 = 0xC0 then gives (40 + 3) &amp; 0x1F = 11, 'M'.
        /// </summary>
        public static string GetInjString2(byte[] b, int idx)
        {
            AlgStep[] alg = new AlgStep[]{
                 new AlgStep{BytPos = 0, Shift = 3, Take = true},
                 new AlgStep{BytPos = 0, Shift = -2, Take = false},
                 new AlgStep{BytPos = 1, Shift = 6, Take = true},
                 new AlgStep{BytPos = 1, Shift = 1, Take = true},
                 new AlgStep{BytPos = 1, Shift = -4, Take = false},
                 new AlgStep{BytPos = 2, Shift = 4, Take = true},
                 new AlgStep{BytPos = 2, Shift = -1, Take = false},
                 new AlgStep{BytPos = 3, Shift = 7, Take = true},
                 new AlgStep{BytPos = 3, Shift = 2, Take = true},
                 new AlgStep{BytPos = 4, Shift = 3, Take = true}
            };
            StringBuilder sb = new StringBuilder();
            // All five packed bytes from idx must be present.
            if (b.Length < idx + 5) return "-check the service-";
            int z = 0;
            foreach (AlgStep s in alg)
            {
                int o = b[idx + s.BytPos];
                int c = (s.Shift >= 0) ? (o >> s.Shift) : (o << -s.Shift);
                if (s.Take)
                {
                    sb.Append(Map2[(z + c) & 0x1F]);
                    z = 0;
                }
                else
                    z = c;
            }
            return sb.ToString();
        }


        public static void FillInjBytes2(string inj, byte[] b, int idx)
        {
            // bc counts the free bits left in b[bp]; each of the first six characters takes five
            // bits and spills into a freshly set next byte when bc goes negative, filling bytes 0
            // to 2 and the top six bits of byte 3. For example, index 1 first puts 1 << 3 = 8 into
            // byte 0, leaving bc at 3; the next character, at bc -2, adds its top three bits to
            // byte 0 and its low two bits to the top of byte 1.
            int bc = 8,bp = idx;

            b[bp] = 0;            

            for (int i = 0; i < 6; i++)
            {
                bc -= 5;
                int z = Map2.IndexOf(inj[i]);
                if (z < 0) throw new DorvoRia.InvalidDataEntryException("Invalid Char: " + inj[i].ToString());
                if (bc < 0)
                {
                    b[bp++] |= (byte)(z >> -bc);
                    bc += 8;
                    b[bp] = (byte)(z << bc);
                }
                else
                    b[bp] |= (byte)(z << bc);
            }
            int  x = Map2.IndexOf(inj[6]);
            if (x < 0) throw new DorvoRia.InvalidDataEntryException("Invalid Char: " + inj[6].ToString());

            // The seventh character fills the top five bits of byte 4, and the byte is overwritten
            // whole.
            b[idx + 4] = (byte)(x << 3);
        }

        /// <summary>
        /// One decoding step: read byte BytPos, shift it right by Shift (left when negative), then
        /// emit a character when Take is set or carry the bits to the next step otherwise.
        /// </summary>
        class AlgStep
        {
            public int BytPos;
            public int Shift;
            public bool Take;
        }


    }
}
