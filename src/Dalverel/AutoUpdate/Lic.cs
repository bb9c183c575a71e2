/*
 * Holds one licence record, stored as a tab-separated line of ten fields, and derives its validity
 * dates from the stored text. Serialize writes the fields in the order Parse reads them, putting
 * the caller's sno first and the current time in the LastRun position. Parse does not read that
 * first field.
 */
using System;
using DorvoRia;

namespace Dalverel.AutoUpdate
{
    public class Lic : DiagElement
    {
        public const int PartsLen = 10;
        public const char Delim = '\t';
        internal bool IsValid = false;
        public DateTime LastRun;
        public string Name { get; set; }
        public string Password { get; set; }
        public string Company { get; set; }
        public string Location { get; set; }
        public string StartDate { get; set; }
        public bool Expired { get; set; }
        public string Duration { get; set; }
        public string OfflineDuration { get; set; }
        /// <summary>
        /// An unparsable StartDate yields a far-future fallback, so ValidFrom lies far ahead.
        /// </summary>
        public DateTime ValidFrom { get { try { return DateTime.Parse(StartDate); } catch { return new DateTime(9999, 1, 1); } } }
        /// <summary>
        /// A non-numeric Duration counts as 0 days; a Duration of "30" gives ValidFrom plus 30
        /// days.
        /// </summary>
        public DateTime ValidTill { get { int d = 0; int.TryParse(Duration, out d); return ValidFrom.AddDays(d); } }
        /// <summary>
        /// Counted from LastRun rather than StartDate, with a non-numeric OfflineDuration adding 0
        /// days.
        /// </summary>
        public DateTime OfflineTill { get { int d = 0; int.TryParse(OfflineDuration, out d); return LastRun.AddDays(d); } }

        internal bool Parse(string[] parts)
        {
            // IsValid is cleared first, so any early return leaves the record invalid, while
            // fields already assigned keep their new values.
            IsValid = false;
            if (parts.Length != PartsLen)
                return false;

            if (!DateTime.TryParse(parts[1], out LastRun))
                return false;

            StartDate = parts[2];
            Duration = parts[3];
            OfflineDuration = parts[4];
            DateTime serDate;
            if (!DateTime.TryParse(parts[5], out serDate))
                return false;
            ServerDate = serDate;
            Name = parts[6];
            Company = parts[7];
            Location = parts[8];
            Password = parts[9];
            IsValid = true;
            return true;
        }
        /// <summary>
        /// Produces ten tab-separated fields so the line splits back to PartsLen. A tab inside any
        /// field would change that count and make Parse reject the line.
        /// </summary>
        internal string Serialize(string sno)
        {
            return sno + "\t" + DateTime.Now.ToString("O") + "\t" + StartDate + "\t" + Duration + "\t" + OfflineDuration + "\t" + ServerDate.ToString("O") + "\t" + Name + "\t" + Company + "\t" + Location + "\t" + Password;
        }

        public DateTime ServerDate { get; set; }
    }
    public class WebRespData : DiagElement
    {
    }

    public class WebResp : DiagElement
    {
        public string c { get; set; }
        public string d { get; set; }
        public string r { get; set; }
        public string o { get; set; }
    }

}
