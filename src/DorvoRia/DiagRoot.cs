/*
 * Describes the diagnostic database as a tree of DiagElement types: the root holds history and
 * manufacturers, each manufacturer holds vehicles, and vehicles name their control units only as
 * strings. cECU carries bus settings and a list of variants, and each cECUVariant gathers
 * services, identification items, live values, DTC configuration, actuators, adjustments, special
 * functions, groups, communication parameters and enums. Many members hold names of services,
 * routines or mnemonics as text rather than object references. cByteConfig is the one type that
 * does work on assignment, turning comma lists of byte and bit positions into integers as soon as
 * they are set.
 */
using DorvoRia;
using System.Collections.Generic;
using System;
using System.Windows;
using Microsoft.Win32;
using Dalverel.AutoUpdate;
using MileRa.DataModel.DtcModel;
using Newtonsoft.Json;

namespace DorvoRia
{
    public class cDiagroot : DiagElement
    {
        public cHistory[] History { get; set; }
        public cOEM[] OEMList { get; set; }
        public string[] SupHW { get; set; }
    }
    public class cHistory : DiagElement
    {
        public string Author { get; set; }
        public string Date { get; set; }
        public string Comments { get; set; }
    }
    public class cOEM : DiagElement
    {
        public string DisplayText { get; set; }
        public cVehicle[] VehicleList { get; set; }
    }
    public class cVehicle : DiagElement
    {
        public string VariantName { get; set; }
        public string ModelName { get; set; }
        /// <summary>
        /// Holds control-unit names as strings; the cECU objects themselves are not reachable from
        /// a vehicle.
        /// </summary>
        public string[] ECUList { get; set; }
        public string ModelYear { get; set; }
        public string Type { get; set; }
        public string ImageFile { get; set; }
    }
    /// <summary>
    /// Bus-level settings such as Endian, ECUId, TesterId and Baudrate are stored as strings, not
    /// numbers.
    /// </summary>
    public class cECU : DiagElement
    {
        public string ECUName { get; set; }
        public cECUVariant[] VariantList { get; set; }
        public string Endian { get; set; }
        public string FrameFormatter { get; set; }
        public string ECUId { get; set; }
        public string TesterId { get; set; }
        public string Baudrate { get; set; }
        public string ECUFamily { get; set; }
        public string VisibleFunctions { get; set; }
    }

    /// <summary>
    /// Parses three comma-separated position lists. In each list the first value goes to the
    /// i-prefixed field, and the remaining values, in order, go to the matching a-prefixed array.
    /// </summary>
    public class cByteConfig : DiagElement
    {
        public int iBytePos, iBitLen, iBitPos;
        public int[] aBytePos, aBitLen, aBitPos;
        /// <summary>
        /// _BytePos, _BitLen and _BitPos keep the raw text the setters received, and the getters
        /// return it unchanged.
        /// </summary>
        public string _BytePos;
        /// <summary>
        /// Largest byte position across the whole BytePos list, including the first value.
        /// </summary>
        public int BytePosMax;
        public string _BitLen;
        public string _BitPos;

        public string BytePos
        {
            get
            {
                return (_BytePos);
            }
            // The raw text is stored before parsing, so the getter returns it even if parsing
            // below throws. A null value stops there and leaves the parsed fields as they were.
            set
            {
                _BytePos = value;
                if (value == null)
                    return;
                var t = value.Split(',');
                // An empty string splits into one empty token, so Int32.Parse throws
                // FormatException here.
                iBytePos = Int32.Parse(t[0]);
                BytePosMax = iBytePos;
                // Example: "3,5,1" gives iBytePos 3, aBytePos {5,1} and BytePosMax 5. A single
                // value such as "7" sets iBytePos and BytePosMax to 7, allocates no array, and the
                // loop does not run.
                if (t.Length > 1)
                    aBytePos = new int[t.Length - 1];
                for (var x = 1; x < t.Length; x++)
                {
                    int n = int.Parse(t[x]);
                    aBytePos[x - 1] = n;
                    if (BytePosMax < n)
                        BytePosMax = n;
                }

            }
        }

         public string BitLen
        {
            get
            {
                return (_BitLen);
            }
            // Parses like BytePos but keeps no running maximum: "8,4" gives iBitLen 8 and aBitLen
            // {4}.
            set
            {
                _BitLen = value;
                if (value == null)
                    return;
                var t = value.Split(',');
                iBitLen = Int32.Parse(t[0]);
                if (t.Length > 1)
                    aBitLen = new int[t.Length - 1];
                for (var x = 1; x < t.Length; x++)
                    aBitLen[x - 1] = Int32.Parse(t[x]);

            }
        }

        public string BitPos
        {
            get
            {
                return (_BitPos);
            }
            // Parses like BitLen for bit positions. A non-numeric token throws from Int32.Parse
            // after _BitPos has already been stored.
            set
            {
                _BitPos = value;
                if (value == null)
                    return;
                var t = value.Split(',');
                iBitPos = Int32.Parse(t[0]);
                if (t.Length > 1)
                    aBitPos = new int[t.Length - 1];
                for (var x = 1; x < t.Length; x++)
                    aBitPos[x - 1] = Int32.Parse(t[x]);

            }
        }
    }

    public class cFrame : DiagElement
    {
        public int Len { get; set; }
        public byte[] Data { get; set; }
    }
    public class cRoutine : DiagElement
    {
        public string Name { get; set; }
    }
    public class cFormula : DiagElement
    {
        public float m { get; set; }
        public float c { get; set; }
    }


    /// <summary>
    /// Code is compared by exact, case-sensitive string equality in cDTCConfig.GetDesc.
    /// </summary>
    public class cDTC : DiagElement
    {
        public string Text { get; set; }
        public string Code { get; set; }
        public string EnvMap { get; set; }
        public string SubType { get; set; }
    }
    /// <summary>
    /// Trouble-code setup for one variant: the read, environment-read and erase service settings as
    /// text, the known codes with their texts, and the environment maps.
    /// </summary>
    public class cDTCConfig : DiagElement
    {
        /// <summary>
        /// Defaults to "dtcLink", so GetLinkPath yields a path even when nothing sets LinkPath.
        /// </summary>
        public string LinkPath { get; set; } = "dtcLink";
        public string EnvReadType { get; set; }
        public string ReadServices { get; set; }
        public string CodeType { get; set; }
        public string ReadType { get; set; }
        public string EnvReadServices { get; set; }
        public string EraseServices { get; set; }
        public string EraseType { get; set; }
        public cDTC[] CodeList { get; set; }
        public cEnvMap[] EnvMap { get; set; }
        public string EnvEol { get; set; }
        /// <summary>
        /// Appends "/../" and LinkPath to JSONFile. For JSONFile "db/ecu.json" the result is
        /// "db/ecu.json/../dtcLink", which normalises to the sibling "db/dtcLink".
        /// </summary>
        public String GetLinkPath()
        {
            return JSONFile + "/../" + LinkPath;
        }

        /// <summary>
        /// Scans CodeList in order and returns the Text of the first entry whose Code equals the
        /// argument exactly; no match returns "UNKNOWN". CodeList must not be null, or the foreach
        /// throws.
        /// </summary>
        public String GetDesc(string code)
        {
            foreach (var d in CodeList)
                if (code == d.Code)
                    return d.Text;
            return "UNKNOWN";
        }

    }
    
    
    /// <summary>
    /// The service and request parameters are text, while RespByteConfig carries the parsed byte
    /// and bit position lists for the response.
    /// </summary>
    public class cIdent : DiagElement
    {
        public string Routine { get; set; }
        public string RoutineParam { get; set; }
        public string CodeName { get; set; }
        public string ServiceName { get; set; }
        public string RequestParam { get; set; }
        public cByteConfig RespByteConfig { get; set; }
    }
    public class cSplFunc : DiagElement
    {
        public string Name { get; set; }
        public string Routine { get; set; }
        public string RoutineParam { get; set; }
        public string View { get; set; }
        public string ViewParam { get; set; }
    }
    /// <summary>
    /// Unlike cDTCConfig, which names its erase services as text, this type holds cService and
    /// cRoutine objects directly, plus an integer Config.
    /// </summary>
    public class cDTCErase : DiagElement
    {
        public cService Service { get; set; }
        public cRoutine Routine { get; set; }
        public int Config { get; set; }
    }
    public class cEnum : DiagElement
    {
        public cEnum()
        {
            DBG.Halt = 1;
        }
        public string Name { get; set; }
        public string KeyValues { get; set; }
    }
    /// <summary>
    /// Maps integer keys to strings, whereas cEnum keeps its KeyValues as one unparsed string.
    /// </summary>
    public class cStringTable : DiagElement
    {
        public Dictionary<int, string> KeyValues { get; set; }
    }
    /// <summary>
    /// The same shape serves both ActuatorList and AdjustmentList in cECUVariant.
    /// </summary>
    public class cActuator : DiagElement
    {
        public string Mnemonic { get; set; }
        public string Text { get; set; }
        public string Routine { get; set; }
        public string Param { get; set; }
    }
    /// <summary>
    /// One live value: Service and ReqParam select the request, and ResByteConfig holds the parsed
    /// response positions. Formula, Unit, BitMask and DispFmt stay as unparsed text.
    /// </summary>
    public class cDynVal : DiagElement
    {
        public cDynVal()
        {
            DBG.Halt = 1;
        }
        public string DispText { get; set; }
        public string Service { get; set; }
        public string ReqParam { get; set; }
        public cByteConfig ResByteConfig { get; set; }
        public string Formula { get; set; }
        public string Unit { get; set; }
        public string Mnemonic { get; set; }
        public string BitMask { get; set; }
        public string DispFmt { get; set; }
    }
    /// <summary>
    /// RxTout is 500 unless something sets it. RequestFrame is text, while request and response
    /// positions come as cByteConfig objects.
    /// </summary>
    public class cService : DiagElement
    {
        public int RxTout { get; set; } = 500;
        public string ServiceName { get; set; }
        public string RequestFrame { get; set; }
        public cByteConfig ReqByteConfig { get; set; }
        public cByteConfig ResByteConfig { get; set; }
    }
    public class cECUVariant : DiagElement
    {
        public cECUVariant()
        {
            DBG.Halt = 1;
        }
        public cService[] ServiceList { get; set; }
        public cIdent[] Identification { get; set; }
        public cDynVal[] DynValList { get; set; }
        public cDTCConfig DTCConfig { get; set; }
        public cActuator[] ActuatorList { get; set; }
        public cActuator[] AdjustmentList { get; set; }
        public cSplFunc[] SplFuncList { get; set; }
        public cGroupItem[] Group { get; set; }
        public cCommParam[] CommParam { get; set; }
        public cEnum[] EnumList { get; set; }
    }
    /// <summary>
    /// Files an item, identified by ItemType and Mnemonic, under a two-level grouping of Level1 and
    /// Level2.
    /// </summary>
    public class cGroupItem : DiagElement
    {
        public string ItemType { get; set; }
        public string Level1 { get; set; }
        public string Level2 { get; set; }
        public string Mnemonic { get; set; }
    }
    public class cCommParam : DiagElement
    {
        public string ParamType { get; set; }
        public string Service { get; set; }
        public string RequestParam { get; set; }
        public string Routine { get; set; }
        public string RoutineParam { get; set; }
    }
    /// <summary>
    /// Pairs an Id with an ordered list of strings; cDTC.EnvMap stores such an Id as text, not as a
    /// reference.
    /// </summary>
    public class cEnvMap : DiagElement
    {
        public string Id { get; set; }
        public string[] List { get; set; }
    }
}
