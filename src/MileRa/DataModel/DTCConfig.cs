/*
 * Pairs a DTC configuration with its ECU variant so that a trouble code's environment data can be
 * resolved to DynVal definitions.
 */
using DorvoRia;
using System.Collections.Generic;

namespace MileRa.DataModel
{
    public class DTCConfig : cDTCConfig
    {
        private ECUVariant ecu;

        public DTCConfig(cDTCConfig cfg, ECUVariant ecu)
        {
            MemberCopy(cfg);
            this.ecu = ecu;
        }

        /// <summary>
        /// Finds the code's EnvMap id, then the matching env map, and resolves each mnemonic
        /// through GetDynValPar, so unknown mnemonics become null elements. Returns null when no
        /// entry for the code leads to a matching map.
        /// </summary>
        public DynVal[] GetEnvDynList(string code)
        {
            List<DynVal> res = new List<DynVal>();
            foreach (var cod in CodeList)
                if (cod.Code == code)
                {
                    foreach (var evt in EnvMap)
                        if (evt.Id == cod.EnvMap)
                        {
                            foreach (var dvn in evt.List)
                                res.Add(ecu.GetDynValPar(dvn));
                            return res.ToArray();
                        }
                }
            return null;
        }
    }
}
