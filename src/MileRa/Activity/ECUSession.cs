/*
 * Keeps one started communication session per ECU over a single hardware layer that Init must set
 * first. GetSession creates and starts a session on first request and returns the cached one after
 * that. Close stops the hardware, clears HW2ECU, then stops and drops that ECU's session.
 */
using System.Collections.Generic;
using galvovik;
using MileRa.DataModel;

namespace MileRa.Activity
{
    public static class ECUSession
    {
        static Dictionary<ECU, CommSession> _sessions = new Dictionary<ECU,CommSession>();
        public static galvovik.IHwLayer _hw;

        public static void Init(galvovik.IHwLayer hw)
        {
            _hw = hw;
        }
        public static CommSession GetSession(ECU ecu)
        {
            if (!_sessions.ContainsKey(ecu))
            {
                CommSession s = new CommSession(ecu);                
                s.Start(_hw);                
                _sessions.Add(ecu,s);
            }            
            return _sessions[ecu];
        }


        internal static void Close(ECU ecu)
        {
            _hw.Stop();
            _hw.HW2ECU = false;
            if (_sessions.ContainsKey(ecu))
            {
                _sessions[ecu].Stop();
                _sessions.Remove(ecu);
            }
        }
    }
}
