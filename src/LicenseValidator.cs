/*
 * Decides whether the demo licence counts as expired from a JSON record under local application
 * data, treating no network, no file, and unreadable or unparsable content as expired. A "success"
 * status validated within the last 30 days counts as valid, and so does a status that is neither
 * "success" nor "expired".
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using System.Net.Http;
using System.Net.NetworkInformation;
using Microsoft.Win32;

public static class LicenseValidator
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EV-Diag", "AppData", "ECUList", "AppExtension", "Demolog.json"
    );

    // ------------------- Check Internet -------------------
    public static bool IsInternetAvailable()
    {
        try
        {
            // This reports only that some network interface is up, not that an outside server can
            // be reached.
            return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        }
        catch
        {
            return false;
        }
    }

    // ------------------- Check if Demo Expired -------------------
    public static async Task<bool> IsLicenseExpiredAsync()
    {
        if (!IsInternetAvailable())
            return true; // Force expire if no internet

        if (!File.Exists(FilePath))
            return true; // Block if file not found

        try
        {
            string json = await File.ReadAllTextAsync(FilePath);
            var json2 = System.Text.Json.JsonSerializer.Deserialize<Demolog>(json);

            if (json2 == null)
                return true;

            // Expired if explicitly marked
            if (json2.Status?.Equals("expired", StringComparison.OrdinalIgnoreCase) == true)
                return true;

            // Check validity period
            if (json2.Status?.Equals("success", StringComparison.OrdinalIgnoreCase) == true)
            {
                if (json2.LastValidated == null)
                    return true;

                // Local Now is compared with the stored value as is; a value validated 31 days ago
                // gives 31 > 30 and expires, while exactly 30.0 days stays valid.
                var daysSince = (DateTime.Now - json2.LastValidated.Value).TotalDays;
                if (daysSince > 30) // renew after 30 days
                    return true;
            }

            return false; // Valid
        }
        catch
        {
            return true; // On error, force expire
        }
    }
}
