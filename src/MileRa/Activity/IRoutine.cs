/*
 * Base for diagnostic routines. A routine receives its service, frame formatter and parameters
 * through Param, runs against a CommSession via ExecSync or its variants, and leaves the ECU
 * answer in Resp. The base variants do nothing and report success, Stop reports false, and Dispose
 * calls Stop. Static helpers run a RtnGetVal for a given service and format bytes as hex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using DorvoRia;
using MileRa.DataModel;
using galvovik;

namespace MileRa.Activity
{
    public class RoutineParam
    {
        public Service Service;
        public IFrameFormatter FF;
        public string Param;
        public ByteConfig RespByteConfig;
    }

    public abstract class IRoutine : IDisposable
    {
        public RoutineParam Param { get; set; }

        public ECUResponse Resp { get; protected set; }
        public int Retry = 0;
        public int RetryDelay_ms = 100;
        #region virtual member
        public virtual void Init(CommSession sess) { }

        public virtual bool ExecSync(CommSession sess)
        {
            return true;
        }

        public virtual bool ExecSync_WkUp(CommSession sess)
        {
            return true;
        }

        public virtual bool ExecSync2(CommSession sess)
        {
            return true;
        }

        public virtual bool ExecSyncEOL(CommSession sess)
        {
            return true;
        }

        public virtual bool Stop() { return false; }

        public virtual void SetValue(string v) { }

        public virtual void Dispose()
        {
            Stop();
        }
        #endregion

        #region static member
        public static bool ExecRtn(RtnGetVal rtn, CommSession sess, ECUVariant ecu, string ser, string param)
        {
            // Builds a fresh Param with the session's frame formatter, replacing any Param already
            // on rtn.
            rtn.Param = new RoutineParam()
            {
                FF = sess.ECU.FF,
                Service = Service.Get(ecu, ser, param)
            };
            return rtn.ExecSync(sess);
        }
        public static bool ExecRtn(RtnGetVal rtn, CommSession sess, Service ser)
        {
            rtn.Param = new RoutineParam()
            {
                FF = sess.ECU.FF,
                Service = ser
            };
            return rtn.ExecSync(sess);
        }

        public static string GetHexString(IEnumerable<byte> bb, int count = int.MaxValue, int idx = 0, string delimiter = " ")
        {
            int i = 0;
            StringBuilder sb = new StringBuilder();
            foreach (byte x in bb)
            {
                // Bytes before idx are skipped, and at most count bytes are written. Each byte is
                // followed by the first delimiter character, and the trailing one is cut off.
                // Example: {01,02,03} with idx 1 and count 1 gives "02".
                if (i++ >= idx)
                {
                    sb.Append(x.ToString("X02"));
                    sb.Append(delimiter[0]);
                    if (--count <= 0) break;
                }
            }
            if (sb.Length <= 0) return "";
            return sb.ToString(0, sb.Length - delimiter.Length);
        }
        #endregion
    }
}
