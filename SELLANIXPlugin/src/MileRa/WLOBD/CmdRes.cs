namespace MileRa.WLOBD;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// A frame from the adapter. Each command is answered with its CmdId and Seq and a status as the
/// first payload byte: 0 done, anything else refused (a NAK). READ_VER's answer holds the version
/// text (CmdResVer), KL_SENDRCV's the status and then what the ECU sent (CmdResRx), and CAN_DATA
/// frames come unasked, one received CAN frame each (CmdResRxCAN).
/// </summary>
public class CmdRes
{
    public byte CmdId;
    public byte Seq;
    public byte Status;
    public bool IsValid;

    /// <summary>
    /// The frames in b from st on; an invalid one ends the list.
    /// </summary>
    public static CmdRes[] Parse(byte[] b, int st = 0)
    {
        List<CmdRes> ls = new List<CmdRes>();
        while (b != null && st + 7 <= b.Length)
        {
            Cmd c = new Cmd(b.Skip(st).ToArray());
            byte[] p = c.Payload ?? new byte[0];
            CmdRes r;
            if (c.CmdId == Cmd.CMD_READ_VER)
                r = new CmdResVer { Ver = Encoding.ASCII.GetString(p) };
            else if (c.CmdId == Cmd.CMD_CAN_DATA && c.IsValid)
                r = new CmdResRxCAN { Frame = new Cmd.CMDTxCANFrame(b, st), Payload = p };
            else if (c.CmdId == Cmd.CMD_KL_SENDRCV && p.Length > 0 && p[0] == 0)
                r = new CmdResRx { Payload = p.Skip(1).ToArray() };
            else
                r = new CmdRes { Status = p.Length > 0 ? p[0] : (byte)0 };
            r.CmdId = c.CmdId;
            r.Seq = c.Seq;
            r.IsValid = c.IsValid;
            ls.Add(r);
            if (!c.IsValid)
                break;
            st += c.Len + 7;
        }
        return ls.ToArray();
    }

    public override string ToString()
    {
        return "Res " + CmdId + "." + Seq + (Status != 0 ? " NAK " + Status : " OK");
    }
}

public class CmdResVer : CmdRes
{
    public string Ver;

    public override string ToString()
    {
        return "Ver " + Ver;
    }
}

public class CmdResRx : CmdRes
{
    public byte[] Payload;

    public override string ToString()
    {
        return "Rx " + HexLib.GetHexString(Payload);
    }
}

public class CmdResRxCAN : CmdResRx
{
    public Cmd.CMDTxCANFrame Frame;

    public override string ToString()
    {
        return "Rx " + Frame;
    }
}
