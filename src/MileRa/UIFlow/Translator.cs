/*
 * Turns a comma-separated list of function keys into display labels in input order, giving six
 * known keys fixed English text and passing any other key through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileRa.UIFlow
{
    public static class Translator
    {
        public enum Lang {Eng}
        static Lang curLang = Lang.Eng;
        public static void SetLang(Lang lang)
        {
            curLang = lang;
        }

        /// <summary>
        /// "Ident,Foo" gives ["Read Info", "Foo"]; an empty string gives one empty label, since
        /// splitting it yields a single empty item.
        /// </summary>
        public static string[] GetFunctionArray(string f)
        {
            List<string> l = new List<string>();
            foreach (string fn in f.Split(','))
                switch (fn)
                {
                    case "Ident":
                        l.Add("Read Info");
                        break;
                    case "DynVal":
                        l.Add("Dynamic Values");
                        break;
                    case "SplFn":
                        l.Add("Special Functions");
                        break;
                    case "DTCHistory":
                        l.Add("DTC History");
                        break;
                    case "Report":
                        l.Add("Generate Report");
                        break;
                    case "Record":
                        l.Add("Record");
                        break;
                    default:
                        l.Add(fn);
                        break;
                }
            return l.ToArray();
        }
    }
}
