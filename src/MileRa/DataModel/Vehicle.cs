/*
 * Vehicle loads a control unit by name: it parses that unit's JSON file into a cECU and copies the
 * members into a new ECU. ECU builds its base variant and communication data lazily on the first
 * GetECU call, then reuses them. It also creates its frame formatter lazily from its own
 * formatter, ECU and tester ids. Comm stays null until GetECU has run once.
 */
using DorvoRia;
using MileRa.ModelClass;

namespace MileRa.DataModel
{
    public class Vehicle : cVehicle
    {
        public string Mileage;
        public string RegNo;

        /// <summary>
        /// Returns null when parsing the file fails, rather than a partly filled ECU.
        /// </summary>
        public ECU GetECU(string e)
        {
            cECU ecu = new cECU();
            string file = AppData.GetECUJsonFile(e);
            if (ecu.ParseJson(file, null))
            {
                var eo = new ECU();
                eo.MemberCopy(ecu);
                return eo;
            }
            else
                return null;
        }

        public string GetImageFile()
        {
            return AppData.GetVehImageFile(ImageFile);
        }
    }

    public class ECU : cECU
    {
        public CommData Comm;
        private ECUVariant _variant;
        private galvovik.IFrameFormatter _ff;

        /// <summary>
        /// Only the first variant in VariantList is used. The result is cached, so later calls skip
        /// the copy and InitCache.
        /// </summary>
        public ECUVariant GetECU()
        {
            if (_variant == null)
            {
                //read the base-variant of the ECU
                _variant = new ECUVariant();
                _variant.MemberCopy(VariantList[0]);
                _variant.IsLit = Endian == "Lit";
                try
                {
                    //cache important data in the variant for faster access
                    _variant.InitCache();
                }
                catch (InvalidDataEntryException)
                {
                    // Rethrown unchanged so the original error code in the message is kept. Any
                    // other error is logged and reported as E4. Either way the variant is dropped,
                    // so the next call builds it again.
                    _variant = null;
                    throw;
                }
                catch (System.Exception ex)
                {
                    DBG.LogEx(this, ex);
                    _variant = null;
                    throw new InvalidDataEntryException("E4: Data loading error: " + ex.Message);
                }

                // Created only after the variant is cached, so callers must call GetECU before
                // using Comm.
                Comm = new CommData(this);
            }

            return _variant;
        }

        public bool IsLit => Endian == "Lit";

        /// <summary>
        /// Built on first read and cached, so later changes to FrameFormatter, ECUId or TesterId do
        /// not affect it.
        /// </summary>
        public galvovik.IFrameFormatter FF
        {
            get
            {
                if (_ff == null)
                    _ff = galvovik.IFrameFormatter.Get(FrameFormatter, ECUId, TesterId);

                return _ff;
            }
        }
    }
}
