/*
 * Maps exact fault status keys to readable labels through a chain of string comparisons.
 */
namespace EV_Diag
{
    public class Conversions
    {
        internal string GetStringConversion(string value)
        {
            // Any unmatched key, including null or differently cased text, falls through every
            // branch and returns this empty string.
            string status = "";
            if (value == "DTC1")
            {
                status = "Active";
            }
            else if (value == "DTC2")
            {
                status = "Active Current Cycle";
            }
            else if (value == "DTC4")
            {
                status = "Pending";
            }
            else if (value == "DTC8")
            {
                status = "Confirmed";
            }
            return status;
        }
    }
}
