/*
 * Reads a set of live values, grouped by service and request parameter so that one request serves
 * every value sharing them. Init builds the groups once. ExecSync sends each group's request
 * through RtnGenSendRecv in first-seen order, lets each value decode itself from the reply
 * payload, and raises Valchanged for each value whose Apply returns true. Stop only sets a flag
 * that is checked between groups, so a request already sent still completes.
 */
using System;
using System.Collections.Generic;
using MileRa.DataModel;

namespace MileRa.Activity
{
    public delegate void IdxValchanged(int idx, string value);
    public delegate void StrValchanged(string mnemonic, string value);

    /// <summary>
    /// Reads live values: one request per service and request parameter, every value of the
    /// reply decoded and reported through Valchanged.
    /// </summary>
    public class RtnDynVal : IRoutine
    {
        public event StrValchanged Valchanged;
        private readonly List<DynVal> dyns;
        private readonly bool storeFrame;
        private List<Tuple<Service, List<DynVal>>> groups;
        private volatile bool stopped;

        public RtnDynVal(IEnumerable<DynVal> dyns, bool storeFrame = false)
        {
            this.dyns = new List<DynVal>(dyns);
            this.storeFrame = storeFrame;
        }

        public override void Init(CommSession sess)
        {
            var ecu = sess.ECU.GetECU();
            var byReq = new Dictionary<string, List<DynVal>>();
            groups = new List<Tuple<Service, List<DynVal>>>();
            foreach (var d in dyns)
            {
                // The newline keeps the two parts apart, so "AB" with "C" and "A" with "BC" give
                // different keys.
                string key = d.Service + "\n" + d.ReqParam;
                if (!byReq.TryGetValue(key, out var l))
                {
                    byReq.Add(key, l = new List<DynVal>());
                    groups.Add(Tuple.Create(Service.Get(ecu, d.Service, d.ReqParam), l));
                }
                l.Add(d);
            }
        }

        public override bool ExecSync(CommSession sess)
        {
            if (groups == null) Init(sess);
            stopped = false;
            foreach (var g in groups)
            {
                if (stopped) return false;
                var r = new RtnGenSendRecv { Param = new RoutineParam { Service = g.Item1, FF = sess.ECU.FF } };
                bool ok = r.ExecSync(sess);
                // Resp keeps the latest reply, so after a failure it holds the failing group's
                // response.
                Resp = r.Resp;
                if (!ok) return false;
                foreach (var d in g.Item2)
                    if (d.Apply(Resp.Payload, storeFrame))
                        Valchanged?.Invoke(d.Mnemonic, d.Value);
            }
            return true;
        }

        public override bool Stop()
        {
            stopped = true;
            return true;
        }
    }
}
