/*
 * Gathers an ECU's communication settings at construction: a frame formatter built from its
 * formatter name and ids, the byte order parsed from its Endian text, and whether a handshake is
 * needed and with what delay.
 */
using galvovik;
using DorvoRia;
using System;

namespace MileRa.DataModel
{
    public class CommData
    {
        public readonly ECU ECU;
        public readonly IFrameFormatter FF;
        public readonly eEndian Endian;
        public readonly bool HandShakeNeeded;
        public readonly int HandShakeDelay;

        public CommData(ECU ecu)
        {
            this.ECU = ecu;
            FF = IFrameFormatter.Get(ecu.FrameFormatter, ecu.ECUId, ecu.TesterId);
            Endian = (eEndian)Enum.Parse(typeof(eEndian), ecu.Endian);
            // With no HandShake comm param there is no handshake and the delay stays 0. Otherwise
            // RoutineParam must be an integer or construction throws.
            cCommParam cp = ECU.GetECU().GetCommParam(eCommParamType.HandShake);
            if (cp == null)
                HandShakeNeeded = false;
            else
            {
                HandShakeNeeded = true;
                if (!Int32.TryParse(cp.RoutineParam, out HandShakeDelay))
                    throw new InvalidDataEntryException("Handshake Delay not numeric");
            }
        }

        public int GetRetryDelay() { return 1000; }
    }
}
