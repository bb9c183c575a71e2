/*
 * 
 * Interface for bridging between the algorithms (ECU,KW1281, KW2000, etc)
 * And an HW layer capable of real communication
 * ECURequest classes abstract the communication protocol from the user side
 * IO class abstracts the Hardvare layer interface, to be able to work with
 * Simple simulated ECU 
 * 
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace galvovik
{
    // Requests to ECU are done via a request object
    public class ECURequest
    {
        /// <summary>
        /// The formatter both frames the outgoing bytes and parses the reply, and FFType1 and
        /// FFTypeKL4 remember the last request, so one formatter instance must see a request before
        /// its reply.
        /// </summary>
        public readonly IFrameFormatter FF;
        public readonly byte[] req;
        public int RxTout = 500;

        public ECURequest(IFrameFormatter ff, byte[] req)
        {
            this.FF = ff;
            this.req = req;
        }

        /// <summary>
        /// Calls the formatter every time instead of caching the frame, so the formatter's stored
        /// request is refreshed just before its reply is parsed; HwSim relies on this order.
        /// </summary>
        public byte[] GetReq()
        {
            return FF.GetReq(req);
        }
    }

    // Responses from ECU are encapsulated in this object
    public class ECUResponse
    {
        public enum ErrorType
        {
            NoErr,
            ResponsePending,
            NegativeResponse,
            RepeatRequest,
            Timeout,
            CorruptResponse,
            InvalidResponse,
            HWErr
        }

        public uint ECUId;
        public byte[] Payload;
        /// <summary>
        /// Set true only when the first payload byte equals the request's service plus 0x40, or
        /// unconditionally by FFType2.
        /// </summary>
        public bool IsPositive;
        public ErrorType ErrType;
        /// <summary>
        /// Meaning depends on ErrType: the NRC byte for 0x7F replies, the expected payload length
        /// truncated to a byte for CorruptResponse, and the first payload byte for InvalidResponse.
        /// </summary>
        public byte ErrCode;
        /// <summary>
        /// Filled only on the 0x7F path, with the text from NegResp.Translate.
        /// </summary>
        public string Result;

    }

    // Frame Type 3 should incorporate the WBMSG bit
    public abstract class IFrameFormatter
    {
        protected string ecuId;
        protected string testerId;

        public abstract byte[] GetReq(byte[] r);

        // Needed for CAN devices
        public uint RxID {
            // Parses testerId on first read and keeps the low 29 bits, the width of an extended
            // CAN identifier; for example "$18DAF1F1" gives 0x18DAF1F1, and an empty testerId
            // gives 0.
            get
            {
                if (rxID == 0xFFFFFFFF)
                    rxID = (uint)ParseUInt(this.testerId) & 0x1FFFFFFF;

                return rxID;
            }
        }

        /// <summary>
        /// A leading "$" marks hexadecimal, so "$7E8" and "2024" both yield 2024; null or blank
        /// text yields 0, and any other unparsable text makes ulong.Parse throw.
        /// </summary>
        public static ulong ParseUInt(string s)
        {
            if (string.IsNullOrWhiteSpace(s) )
                return 0;

            return s.StartsWith("$") ? ulong.Parse(s.Substring(1), System.Globalization.NumberStyles.HexNumber) : ulong.Parse(s);
        }

        public abstract ECUResponse GetResponse(byte[] r);

        /// <summary>
        /// 0xFFFFFFFF means the value has not been parsed yet; it can never be a real result
        /// because the mask clears the top three bits.
        /// </summary>
        private uint rxID = 0xFFFFFFFF;

        //  Frame === Req + Resp. the formatters have to parse correctly the Response 
        //   taking into account the memory of the REQ
        //  				

        // Factory for requests. One instance of every frame type, alloc here for convenience
        // If ecuId will change, this should be erased
        private static Dictionary<string, IFrameFormatter> _cache = new Dictionary<string, IFrameFormatter>();

        /// <summary>
        /// Returns one shared formatter per name, ecuId and testerId triple, so callers using the
        /// same triple share the request state kept by FFType1 and FFTypeKL4. An unknown name
        /// caches null, and every later call with that key returns null.
        /// </summary>
        public static IFrameFormatter Get(string name, string ecuId, string testerId)
        {
            string key = name + "_" + ecuId + "_" + testerId;

            if (!_cache.ContainsKey(key))
            {
                switch (name)
                {
                    case "Type1": _cache.Add(key, new FFType1(ecuId, testerId)); break;
                    case "Type2": _cache.Add(key, new FFType2(ecuId, testerId)); break;
                    case "Type3": _cache.Add(key, new FFType3(ecuId, testerId)); break;
                    case "TypeKL4": _cache.Add(key, new FFTypeKL4(ecuId, testerId)); break;
                    default: _cache.Add(key, null); break;
                }
            }

            return _cache[key];
        }

    }

    // Format NegResp Services
    public static class NegResp
    {
        // Format Neg Resp
        public static string Translate(ECUResponse resp)
        {

            // Only true negative responses get the NRC text, e.g. ErrCode 0x33 gives "NRC[33]:
            // Security Access Denied".
            if (resp.ErrType == ECUResponse.ErrorType.NegativeResponse)
                return "NRC[" + resp.ErrCode.ToString("X02") + "]: " + Translate(resp.ErrCode);

            // Other kinds print the enum name and the code in decimal, so a pending reply with
            // 0x78 reads "ResponsePending: 120".
            return resp.ErrType.ToString() + ": " + resp.ErrCode.ToString();
        }

        public static string Translate(byte neg)
        {
            switch (neg)
            {
                case 0x10:
                    return "General Reject";
                case 0x11:
                    return "Service Not Supported";
                case 0x12:
                    return "subFunctionNotSupported";
                case 0x13:
                    return "Invalid Format";
                case 0x14:
                    return "Response Too Long";
                case 0x21:
                    return "Busy Repeat Request";
                case 0x22:
                    return "Conditions Not Correct";
                case 0x24:
                    return "Request Sequence Error";
                case 0x31:
                    return "Request Out Of Range";
                case 0x33:
                    return "Security Access Denied";
                case 0x35:
                    return "Invalid Key";
                case 0x36:
                    return "Exceed Number Of Attempts";
                case 0x37:
                    return "Required Time Delay Not Expired";
                case 0x70:
                    return "Upload Download Not Accepted";
                case 0x71:
                    return "Transfer Data Suspended";
                case 0x72:
                    return "General Programming Failure";
                case 0x73:
                    return "Wrong Block Sequence Counter";
                case 0x78:
                    return "Response Pending";
                case 0x7E:
                    return "SubFunction Not Supported In ActiveSession";
                case 0x7F:
                    return "Service Not Supported In ActiveSession";
                case 0x81:
                    return "Rpm Too High";
                case 0x82:
                    return "Rpm Too Low";
                case 0x83:
                    return "Engine Is Running";
                case 0x84:
                    return "Engine Is Not Running";
                case 0x85:
                    return "Engine Run Time Too Low";
                case 0x86:
                    return "Temperature Too High";
                case 0x87:
                    return "Temperature Too Low";
                case 0x88:
                    return "Vehicle Speed Too High";
                case 0x89:
                    return "Vehicle Speed Too Low";
                case 0x8a:
                    return "Pedal Too High";
                case 0x8b:
                    return "Pedal Too Low";
                case 0x8c:
                    return "Transmission Not In Neutral";
                case 0x8d:
                    return "Transmission Not In Gear";
                case 0x8f:
                    return "Brake Pedal Not Pressed";
                case 0x90:
                    return "Transmission Not In Park";
                case 0x91:
                    return "Torque Converter Clutch Locked";
                case 0x92:
                    return "Voltage Too High";
                case 0x93:
                    return "Voltage Too Low";
                default:
                    // Unlisted codes become "$" plus uppercase hex without padding, e.g. 0x05
                    // gives "$5".
                    return "$" + neg.ToString("X");
            }
        }
    }

	// Format 1: In this same layer, the IFrameFormatter should know how to format the request and response
	// The safest way might be to put a cachÃ© with the Req
	public class FFType1 : IFrameFormatter
    {
		/// <summary>
		/// Last framed request, including its length byte; GetResponse reads Req[1], the service
		/// byte, so GetReq must run first.
		/// </summary>
		protected byte [] Req;

		public FFType1(string ecuId, string testerId )
		{
			this.ecuId = ecuId;
			this.testerId = testerId;
		}

		// Request frames: lenPayload, Payload
		// Response frames: lenPayload, Payload
		public override byte[] GetReq(byte[] r)
		{
			// Prefixes the payload with a one-byte length; for {0x10, 0x03} the frame is {0x02,
			// 0x10, 0x03}.
			Req = new byte[r.Length + 1];
            Req[0] = (byte) r.Length;
			for (int i = 0; i < r.Length; i++)
                Req[i + 1] = r[i];

			return Req;
		}

        // Responses come from the HW Layer. We cannot insert and error here.
		public override ECUResponse GetResponse(byte[] r)
		{
			ECUResponse resp = new ECUResponse();

			// No response - timeout
			if ( r == null )
			{
				resp.ErrType = ECUResponse.ErrorType.Timeout;
				return resp;
			}

			// parse frame to identify response
            int len = r[0];
            int off = 1;

            // A first byte of 255 means a two-byte big-endian length follows, e.g. 255, 0x01, 0x04
            // gives 260, and the payload then starts at index 3.
            if (len == 255)
            {
                len = r[1] * 256 + r[2];
                off += 2;
            }

			byte [] payload = new byte [len];

			// corrupt message
			if ( r.Length - off < payload.Length )
			{
                // Reports the length the header promised when fewer bytes than that follow it.
                resp.ErrCode = (byte) payload.Length;
				resp.ErrType = ECUResponse.ErrorType.CorruptResponse;
				return resp;
			}

			// Copy to return
			for (int i = 0; i < payload.Length; i++)
				payload[i] = r[off++];

			// Return Payload
			resp.Payload = payload;

			// Got service+0x40?
			if ( payload[0] == Req[1] + 0x40 )
			{
				// Positive when the reply service is the request service plus 0x40, e.g. 0x50
				// answering 0x10.
				resp.IsPositive = true;
				return resp;
			}

			// Got Negative response?
			if ( payload[0] == 0x7F && payload.Length > 2 )
			{
				// A negative reply is 0x7F, the rejected service, then the NRC, so the code is the
				// third byte; 0x78 and 0x21 get their own ErrType, separate from every other
				// negative code.
				resp.ErrCode = payload[2];
				if ( resp.ErrCode == 0x78 )
					resp.ErrType = ECUResponse.ErrorType.ResponsePending;
				else
					if ( resp.ErrCode == 0x21 )
					resp.ErrType = ECUResponse.ErrorType.RepeatRequest;
				else
                    resp.ErrType = ECUResponse.ErrorType.NegativeResponse;
                resp.Result = NegResp.Translate(resp);
                return resp;
			}

			// Too bad
			resp.ErrCode = payload[0];
			// Anything else, such as a reply to a different service, is invalid, and ErrCode
			// carries its first byte.
			resp.ErrType = ECUResponse.ErrorType.InvalidResponse;
			return resp;
		}
	}

    // KL Frame types. Request uses recibo bytes of header
    public class FFTypeKL4 : IFrameFormatter
    {
        /// <summary>
        /// Last request as given; unlike FFType1 it carries no length prefix, so the service byte
        /// is Req[0].
        /// </summary>
        byte[] Req = null;
        //  Frame === Req + Resp. the formatters have to parse correctly the Response 
        //   taking into account the memory of the REQ
        //  				
        //  For KW4 not needed

        public FFTypeKL4(string ecuId, string testerId)
        {
            this.ecuId = ecuId;
            this.testerId = testerId;
        }

        public override byte[] GetReq(byte[] r)
        {
            // Passes the request through unchanged and only stores it for GetResponse.
            Req = r;
            return r;
        }

        public override ECUResponse GetResponse(byte[] r)
        {
            ECUResponse resp = new ECUResponse();

            // No response - timeout
            if (r == null || r.Length < 4)
            {
                // Replies shorter than four bytes, header included, are treated as no reply at
                // all.
                resp.ErrType = ECUResponse.ErrorType.Timeout;
                return resp;
            }

            // parse frame to identify response
            // Header: 80-8F+size = 0 Functional // else
            int len = r[0] & ~0xC0;
            // The low six bits of the first header byte give the payload length, because masking
            // with ~0xC0 removes the top two bits, and the payload follows three header bytes;
            // e.g. 0x83 gives 3 bytes starting at index 3.
            int off = 3;

            // A zero length means a separate length byte sits at index 3, so e.g. 0x80, x, y, 0x05
            // gives 5 payload bytes starting at index 4.
            if (len == 0)
            {
                len = r[off];
                off = 4;
            }

            byte[] payload = new byte[len];

            // corrupt message
            if (r.Length - off < payload.Length)
            {
                resp.ErrCode = (byte)payload.Length;
                resp.ErrType = ECUResponse.ErrorType.CorruptResponse;
                return resp;
            }

            // Copy to return
            for (int i = 0; i < payload.Length; i++)
                payload[i] = r[off++];

            // Return Payload
            resp.Payload = payload;

            // Got service+0x40?
            if (payload[0] == Req[0] + 0x40)
            {
                // Same positive rule as FFType1, but compared against Req[0].
                resp.IsPositive = true;
                return resp;
            }

            // Got Negative response 80 F0 Tr Ec 7f Sv NRC
            if (payload[0] == 0x7F && payload.Length > 2)
            {
                // Same NRC layout and classification as FFType1, read from the payload after the
                // header.
                resp.ErrCode = payload[2];
                if (resp.ErrCode == 0x78)
                    resp.ErrType = ECUResponse.ErrorType.ResponsePending;
                else
                    if (resp.ErrCode == 0x21)
                    resp.ErrType = ECUResponse.ErrorType.RepeatRequest;
                else
                    resp.ErrType = ECUResponse.ErrorType.NegativeResponse;
                resp.Result = NegResp.Translate(resp);
                return resp;
            }

            // Too bad
            resp.ErrCode = payload[0];
            resp.ErrType = ECUResponse.ErrorType.InvalidResponse;
            return resp;
        }
    }

    // For CAN the ECU implementation will be for the Diag CAN request / response in
    // 727, etc. But we could also diag GEMINI with KL or CAN
    public class FFType2 : IFrameFormatter
    {
        //  Frame === Req + Resp. the formatters have to parse correctly the Response 
        //   taking into account the memory of the REQ
        //  				

        // Nothing for nao, timings not as important
        public FFType2(string ecuId, string testerId)
        {
            this.ecuId = ecuId;
            this.testerId = testerId;
        }

        public override byte[] GetReq(byte[] r)
        {
            return r;
        }

        public override ECUResponse GetResponse(byte[] r)
        {
            ECUResponse resp = new ECUResponse();

            // No response - timeout
            if (r == null)
            {
                resp.ErrType = ECUResponse.ErrorType.Timeout;
                return resp;
            }

            // A frame needs the four header bytes plus at least one payload byte; a shorter one is
            // reported as invalid rather than as a timeout.
            if ( r.Length < 5)
            {
                resp.ErrType = ECUResponse.ErrorType.InvalidResponse;
                return resp;
            }

            //HH_HH_1B_DA_F1
            byte[] hdr = new byte[4];
            for (int i = 0; i < 4; i++ )
                hdr[i] = r[i];

            // The payload is everything after the four header bytes.
            byte[] payload = new byte[r.Length - 4];
            for (int i = 0;  i < payload.Length;  i++ )
                payload[i] = r[i + 4];

            resp.Payload = payload;
            // No service check or NRC parsing happens here, so any frame of five or more bytes
            // counts as positive, including a 0x7F reply.
            resp.IsPositive = true;

            return resp;
		}
    }


    public enum MsgOpt
    {
        PutL = 0,
        StL,
        AddL,
        EndL
    }


    // Comm type
    public enum CommIterface : int
    {
        CAN = 0,
        KLine
    }


    // App calls Begin trying to establisch communication with the HW
    // This supports discovery and configuration
    public class HWConfig
    {
        /// <summary>
        /// HwSim only checks whether this starts with "KL" to put its simulator in K-Line mode.
        /// </summary>
        public string Baudrate;
        public long ECUId;
        public long TesterId;
        public string DevId = "*";
        public CommIterface Iface;

        // Used to filter incoming frames on DevId basis
        public string FilterMask = null;
    }

    // Connection state
    public delegate void ConnectionChangedHandler(IHwLayer src);


    // This interface is an HW layer abstraction. App layer will call GetECUResponse
    public abstract class IHwLayer
    {
        // Logging to display on the UI
        public Action<string> OnLog;

        public abstract void Begin(HWConfig cfg);

        public abstract ECUResponse GetECUResponse(ECURequest r);

        public abstract void Stop();

        // The following data might be specific from the particular HW
        public string Version = "NA";

        // This is going to reflect reality, so it cannot belong to the device

        // If we dont get a positive signal in StatusDelay ms the connection is down
        public int StatusDelay_ms = 100;

        // set when reception indication is obtained
        public bool CfgDone = false;
        /// <summary>
        /// Set once configuration finishes; because it is auto-reset, each Set releases a single
        /// waiter and then resets.
        /// </summary>
        public AutoResetEvent CfgDoneEvent = new AutoResetEvent(false);

        // Connection properties
        protected bool _App2HW = false;
        /// <summary>
        /// A change of App2HW raises ConnectionChanged once; clearing it also clears HW2ECU
        /// directly through its field, so no second event fires for HW2ECU.
        /// </summary>
        public bool App2HW
        {
            get { return _App2HW; }
            set
            {
                if (_App2HW == value)
                    return;

                _App2HW = value;
                if (!value)
                    _HW2ECU = false;

                ConnectionChanged?.Invoke(this);
            }
        }

        private bool _HW2ECU = false;
        public bool HW2ECU
        {
            get { return _HW2ECU; }
            set
            {
                // Raises ConnectionChanged only on a real change, so assigning the same value
                // again stays silent.
                if (_HW2ECU == value)
                    return;

                _HW2ECU = value;
                ConnectionChanged?.Invoke(this);
            }
        }


        /// <summary>
        /// The base class reports nothing pending by returning null, not an empty array.
        /// </summary>
        public virtual ECUResponse [] PollAsyncRecv()
        {
            return null;
        }

        // Last frame Sent
        public abstract int LastSent_ms
        {
            get;
        }

        // This should be the way the app knowns the connection is stablished
        public event ConnectionChangedHandler ConnectionChanged;
        /// <summary>
        /// Lets subclasses raise the event, which C# otherwise allows only inside the declaring
        /// class.
        /// </summary>
        protected void InvokeConnectionChanged()
        {
            ConnectionChanged?.Invoke(this);
        }

        protected void _OnLog(string m)
        {
            OnLog?.Invoke(m);
        }

        // 2023 03 03 service list
        public virtual string[] GetSrvList()
        {
            return null;
        }

        // 2023 02 28 CAN raw
        public virtual bool SendRawFrame(string f)
        {
            // Unsupported by default; HwSim overrides this and FlushAsync with a success stub and
            // a no-op.
            throw new NotSupportedException();
        }

        // 2023 02 28 Monitor. HW Layer has to flush continously async receive messages
        public virtual void FlushAsync()
        {
            throw new NotSupportedException();
        }

    }

    // HW Layers abstract the device / protocol list.
    // They must assume that Kline and CAN exists


    // Implement a simple Layer composed of in-lib calls.
    public class HwSim : IHwLayer
    {
        DateTime lastTs;
        /// <summary>
        /// Milliseconds since the last reply that was neither HWErr nor Timeout, measured with
        /// local wall-clock time.
        /// </summary>
        public override int LastSent_ms => (int)(DateTime.Now - lastTs).TotalMilliseconds;

        // 2024 09 17
        public override bool SendRawFrame(string f)
        {
            return true;
        }

        // 2024 09 17
        public override void FlushAsync()
        {
        }

        public override ECUResponse GetECUResponse(ECURequest r)
        {
            try
            {
                // GetReq must run before GetResponse here, because the formatter compares the
                // reply with the request it stored during GetReq.
                ECUResponse resp = r.FF.GetResponse(_sim.GetResponse(r.GetReq()));

                // Any reply that came back counts as traffic, so a negative or corrupt reply still
                // updates the timestamp.
                if (resp.ErrType != ECUResponse.ErrorType.HWErr && resp.ErrType != ECUResponse.ErrorType.Timeout)
                    lastTs = DateTime.Now;

                return resp;
            }
            catch ( Exception ex)
            {
                DBG.LogEx(this, ex);
            }

            // Any exception from framing, the simulator or parsing is logged, kept in DBG.LastEx
            // and turned into a non-positive HWErr response.
            return new ECUResponse { IsPositive = false, ErrType = ECUResponse.ErrorType.HWErr };
        }

        public override void Stop()
        {
            _sim.Stop();
        }

        // Sim has accepted the Baudrate immediately
        public override void Begin(HWConfig cfg)
        {
            // This mimics a long-running scenario
            Version = "1.1";
            _sim = sims.TryGetValue(cfg.ECUId, out var sim) ? sim : sims[cfg.ECUId] = new MileRa.Sim.DemoSim();
            // Begin returns at once; a worker thread sleeps one second, then marks the link up and
            // signals completion, so ConnectionChanged handlers run on that thread after the
            // delay.
            new Thread(new ThreadStart(() =>
            {
                Thread.Sleep(1000);
                // A Baudrate starting with "KL" puts the simulator in K-Line mode; any other value
                // turns K-Line mode off.
                _sim.KLine = cfg.Baudrate.StartsWith("KL");
                App2HW = true;
                CfgDone = true;
                // CfgDone is written before the event is set, so a thread woken by CfgDoneEvent
                // already sees it as true.
                CfgDoneEvent.Set();
            })).Start();
        }

        /// <summary>
        /// One simulator per ECU id, kept for the whole HwSim; Begin picks the ECU's one for
        /// GetECUResponse and Stop.
        /// </summary>
        readonly Dictionary<long, MileRa.Sim.DemoSim> sims = new Dictionary<long, MileRa.Sim.DemoSim>();
        MileRa.Sim.DemoSim _sim = new MileRa.Sim.DemoSim();
    }
}
