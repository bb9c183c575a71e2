using System.Collections.Generic;

namespace GarvoVex
{
    /// <summary>
    /// Cuts serial bytes into frames by silence: what came in is one frame once a read times out,
    /// when SerPort calls Parse(null).
    /// </summary>
    public class FS : IFrameSplitter
    {
        List<byte> buf = new List<byte>();

        public FS(int readTimeout, int writeTimeout)
        {
        }

        public void Flush()
        {
            lock (buf)
                buf.Clear();
        }

        public List<byte[]> Parse(IEnumerable<byte> b)
        {
            lock (buf)
            {
                if (b != null)
                {
                    buf.AddRange(b);
                    return null;
                }
                if (buf.Count == 0)
                    return null;
                List<byte[]> f = new List<byte[]> { buf.ToArray() };
                buf.Clear();
                return f;
            }
        }

        public List<byte> Parse(byte b)
        {
            lock (buf)
                buf.Add(b);
            return null;
        }
    }
}
