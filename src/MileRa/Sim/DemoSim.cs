/*
 * The ECU behind the Demo hardware (galvovik.HwSim). It takes the bytes a frame formatter made,
 * answers the UDS/KWP request from its own state and frames the reply the way that formatter reads
 * it: a length byte for FFType1/FFType3, four header bytes for the raw FFType2, and a K-Line header
 * and checksum in K-Line mode. Written identifiers and cleared codes stay in the instance; Stop,
 * like ECU reset and KWP stop communication, ends routines, IO controls and a pending seed, and
 * the same instance answers again afterwards. Unsupported services get 7F SID 11.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MileRa.Sim
{
    public class DemoSim
    {
        /// <summary>
        /// K-Line requests come without a length byte and their replies carry header and checksum.
        /// </summary>
        public bool KLine { private get; set; }

        /// <summary>
        /// The key the stand-in seed-key library gives for a seed: seed XOR this value.
        /// </summary>
        public const uint KeyMask = 0x5AA5A55A;

        /// <summary>
        /// Held values keyed by service space (0x22 for 0x22/0x2E/0x2F, 0x21, 0x1A) shifted left 16
        /// plus the identifier; identifiers not held read as live values that move over time.
        /// </summary>
        readonly Dictionary<int, byte[]> data = new Dictionary<int, byte[]>
        {
            { 0x22F190, Encoding.ASCII.GetBytes("MLRDEMO0123456789") },
            { 0x22F18C, new byte[] { 0x00, 0x01, 0xE2, 0x40 } },
            { 0x22F195, new byte[] { 0x00, 0xCA } },
            { 0x22F193, new byte[] { 0x03 } },
            { 0x220110, new byte[] { 0x03, 0x20 } },
            { 0x220120, new byte[] { 0x00, 0x50 } },
            { 0x1A0091, new byte[] { 0x00, 0x01, 0x86, 0xA1 } },
            { 0x1A0094, new byte[] { 0x02, 0x03 } },
        };

        /// <summary>
        /// Stored codes (three bytes), status (0x09 failed and confirmed, 0x08 confirmed only) and
        /// the snapshot taken when the code was set: temperature, charge, speed, voltage.
        /// </summary>
        readonly List<(int Code, byte Status, byte[] Env)> dtcs = new List<(int, byte, byte[])>
        {
            (0x0A8000, 0x09, new byte[] { 75, 61, 42, 118 }),
            (0x056200, 0x09, new byte[] { 62, 80, 0, 105 }),
            (0xC10000, 0x08, new byte[] { 90, 47, 88, 131 }),
        };

        readonly Dictionary<int, byte[]> io = new Dictionary<int, byte[]>();
        readonly Dictionary<int, DateTime> rtnEnd = new Dictionary<int, DateTime>();
        readonly Random rnd = new Random();
        uint seed;

        public byte[] GetResponse(byte[] framedRequest)
        {
            byte[] r = framedRequest;
            if (r == null || r.Length == 0)
                return null;
            // FFType1 frames as length + payload, FFType3 pads short frames to eight bytes.
            bool prefixed = !KLine && r[0] > 0 && (r[0] == r.Length - 1 || (r.Length == 8 && r[0] < 8));
            byte[] req = prefixed ? r.Skip(1).Take(r[0]).ToArray() : r;
            byte[] res;
            lock (this)
                res = Answer(req);

            if (KLine)
            {
                var f = new List<byte> { (byte)(0x80 | (res.Length < 64 ? res.Length : 0)), 0xF1, 0x10 };
                if (res.Length >= 64)
                    f.Add((byte)res.Length);
                f.AddRange(res);
                f.Add((byte)f.Sum(b => b));
                return f.ToArray();
            }
            if (!prefixed)
                return new byte[] { 0x18, 0xDA, 0xF1, 0x10 }.Concat(res).ToArray();
            return (res.Length < 255 ? new byte[] { (byte)res.Length } : new byte[] { 255, (byte)(res.Length >> 8), (byte)res.Length }).Concat(res).ToArray();
        }

        public void Stop()
        {
            lock (this)
            {
                io.Clear();
                rtnEnd.Clear();
                seed = 0;
            }
        }

        static byte[] Neg(byte sid, byte nrc)
        {
            return new byte[] { 0x7F, sid, nrc };
        }

        /// <summary>
        /// The positive reply: SID + 0x40, the first n - 1 request bytes after the SID, then d.
        /// </summary>
        static byte[] Pos(byte[] req, int n, params byte[] d)
        {
            return new[] { (byte)(req[0] + 0x40) }.Concat(req.Skip(1).Take(n - 1)).Concat(d).ToArray();
        }

        byte[] Read(int space, int id)
        {
            if (space == 0x22 && io.TryGetValue(id, out var v))
                return v;
            if (data.TryGetValue((space << 16) | id, out v))
                return v;
            if (space == 0x1A)
                return null;
            var b = new byte[8];
            long t = Environment.TickCount64 / 250;
            for (int i = 0; i < b.Length; i++)
            {
                int x = (int)((t + id * 13 + i * 37) % 128);
                b[i] = (byte)(x < 64 ? 64 + x : 191 - x);
            }
            return b;
        }

        /// <summary>
        /// 0 never started, 1 running, 2 finished.
        /// </summary>
        byte RtnStatus(int rid)
        {
            if (!rtnEnd.ContainsKey(rid)) return 0;
            return (byte)(DateTime.Now < rtnEnd[rid] ? 1 : 2);
        }

        byte[] Answer(byte[] req)
        {
            byte sid = req[0];
            int n = req.Length;
            int id = n > 2 ? (req[1] << 8) | req[2] : 0;
            switch (sid)
            {
                case 0x10:
                case 0x3E:
                    return n < 2 ? Neg(sid, 0x13) : Pos(req, 2);
                case 0x11:
                    if (n < 2) return Neg(sid, 0x13);
                    Stop();
                    return Pos(req, 2);
                case 0x81:
                    return new byte[] { 0xC1, 0xEF, 0x8F };
                case 0x82:
                    Stop();
                    return new byte[] { 0xC2 };
                case 0x22:
                    {
                        if (n < 3 || n % 2 == 0) return Neg(sid, 0x13);
                        var res = new List<byte> { 0x62 };
                        for (int i = 1; i < n; i += 2)
                            res.AddRange(new[] { req[i], req[i + 1] }.Concat(Read(0x22, (req[i] << 8) | req[i + 1])));
                        return res.ToArray();
                    }
                case 0x21:
                case 0x1A:
                    {
                        if (n != 2) return Neg(sid, 0x13);
                        var v = Read(sid, req[1]);
                        return v == null ? Neg(sid, 0x31) : Pos(req, 2, v);
                    }
                case 0x2E:
                    if (n < 4) return Neg(sid, 0x13);
                    data[0x220000 | id] = req.Skip(3).ToArray();
                    return Pos(req, 3);
                case 0x2F:
                    if (n < 4 || (req[3] == 3 && n < 5)) return Neg(sid, 0x13);
                    switch (req[3])
                    {
                        case 0: case 1: io.Remove(id); break;
                        case 2: io[id] = Read(0x22, id); break;
                        case 3: io[id] = req.Skip(4).ToArray(); break;
                        default: return Neg(sid, 0x31);
                    }
                    return Pos(req, 4, Read(0x22, id));
                case 0x31:
                    {
                        if (n < 4) return Neg(sid, 0x13);
                        int rid = (req[2] << 8) | req[3];
                        switch (req[1] & 0x7F)
                        {
                            // A routine runs for three seconds once started; a stop ends it.
                            case 1: rtnEnd[rid] = DateTime.Now.AddSeconds(3); break;
                            case 2: if (RtnStatus(rid) == 0) return Neg(sid, 0x24); rtnEnd[rid] = DateTime.Now; break;
                            case 3: if (RtnStatus(rid) == 0) return Neg(sid, 0x24); break;
                            default: return Neg(sid, 0x12);
                        }
                        return Pos(req, 4, RtnStatus(rid));
                    }
                case 0x27:
                    {
                        if (n < 2) return Neg(sid, 0x13);
                        // Odd sub-functions ask for a seed, even ones send its key.
                        if ((req[1] & 1) == 1)
                        {
                            seed = (uint)rnd.Next(1, int.MaxValue);
                            return Pos(req, 2, (byte)(seed >> 24), (byte)(seed >> 16), (byte)(seed >> 8), (byte)seed);
                        }
                        if (seed == 0) return Neg(sid, 0x24);
                        if (n != 6) return Neg(sid, 0x13);
                        uint key = (uint)((req[2] << 24) | (req[3] << 16) | (req[4] << 8) | req[5]);
                        bool ok = key == (seed ^ KeyMask);
                        seed = 0;
                        return ok ? Pos(req, 2) : Neg(sid, 0x35);
                    }
                case 0x14:
                    dtcs.Clear();
                    return KLine ? Pos(req, n) : Pos(req, 1);
                case 0x18:
                    {
                        // KWP: status mask (0 = all), then code and status per stored code.
                        if (n < 2) return Neg(sid, 0x13);
                        var l = dtcs.Where(d => req[1] == 0 || (d.Status & req[1]) != 0).ToList();
                        return new byte[] { 0x58, (byte)l.Count }.Concat(l.SelectMany(d => new[] { (byte)(d.Code >> 16), (byte)(d.Code >> 8), d.Status })).ToArray();
                    }
                case 0x19:
                    if (n < 3) return Neg(sid, 0x13);
                    if (req[1] == 0x02)
                        return Pos(req, 2, 0xFF).Concat(dtcs.Where(d => (d.Status & req[2]) != 0)
                            .SelectMany(d => new[] { (byte)(d.Code >> 16), (byte)(d.Code >> 8), (byte)d.Code, d.Status })).ToArray();
                    if (req[1] == 0x04)
                    {
                        // Snapshot record 1: one identifier (0xDD01) holding the stored values.
                        if (n < 6) return Neg(sid, 0x13);
                        var d = dtcs.FirstOrDefault(x => x.Code == ((req[2] << 16) | (req[3] << 8) | req[4]));
                        if (d.Env == null) return Neg(sid, 0x31);
                        return Pos(req, 5, d.Status, 0x01, 0x01, 0xDD, 0x01).Concat(d.Env).ToArray();
                    }
                    return Neg(sid, 0x12);
            }
            return Neg(sid, 0x11);
        }
    }
}
