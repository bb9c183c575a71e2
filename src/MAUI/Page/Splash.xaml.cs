/*
 * Start page that offers language and unit choices and, when Start is pressed, checks an expiry
 * date before opening the dashboard. The check posts this machine's hardware UUID, read through
 * WMI, as JSON to a server address taken from settings. A successful reply is encrypted and cached
 * to a file under local application data. If no reply is obtained, the cached file is decrypted
 * and used instead, so the check can still pass offline. The reply's expiryDate decides between
 * the dashboard, an expiry alert that shows the UUID, or a retry message.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Text;
using System.Text.Json;
namespace MAUI.Page;

public partial class Splash : ContentPage, INotifyPropertyChanged
{
	/// <summary>
	/// Holds the last successful server reply in encrypted form and is read back when the server
	/// cannot be reached.
	/// </summary>
	private readonly string LicenseFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EV-Diag", "AppData", "ECUList", "AppExtension", "Demolog.json");
    public ObservableCollection<LanguageItem> Languages { get; set; }
	public ObservableCollection<string> Units { get; set; }
    public event PropertyChangedEventHandler? PropertyChanged;
    private LanguageItem _selectedLanguage;
    private string _selectedUnits;
    /// <summary>
    /// Raises PropertyChanged only on an actual change, so reassigning the same item does not
    /// refresh bindings.
    /// </summary>
    public LanguageItem SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            if (_selectedLanguage != value)
            {
                _selectedLanguage = value;
                OnPropertyChanged(nameof(SelectedLanguage));
            }
        }
    }

    public string SelectedUnits
    {
        get => _selectedUnits;
        set
        {
            if (_selectedUnits != value)
            {
                _selectedUnits = value;
                OnPropertyChanged(nameof(SelectedUnits));
            }
        }
    }
    public Splash()
    {
        InitializeComponent();

        Languages = new ObservableCollection<LanguageItem>
        {
            new LanguageItem { Name = "English", Flag = "us_flag.png" },
            new LanguageItem { Name = "French", Flag = "france_flag.png" },
            new LanguageItem { Name = "Spanish", Flag = "spain_flag.png" }
        };
        // At this point BindingContext is not yet set, so bindings pick up the value when the
        // context is assigned below.
        SelectedLanguage = Languages[0]; // Set "English" as the default selected item

        // Imperial is the only unit offered, so it is always the selection.
        Units = new ObservableCollection<string> { "Imperial" };
        SelectedUnits = Units[0];

        // SelectedIndex is -1 when nothing is chosen, and the check keeps that value from being
        // used as an index into Languages.
        LanguagePicker.SelectedIndexChanged += (s, e) =>
        {
            if (LanguagePicker.SelectedIndex >= 0)
            {
                SelectedLanguage = Languages[LanguagePicker.SelectedIndex];
            }
        };

        BindingContext = this;
    }
    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    public class LanguageItem
    {
        public string? Name { get; set; }
        public string? Flag { get; set; }
    }
    /// <summary>
    /// Tries the server first and the cache second. Any failure in the request step, including a
    /// non-success status, leaves serverResponse null, so the cached file is used. The reply must
    /// be JSON whose expiryDate parses as a date. Otherwise, or when there is no reply and no
    /// cache, the user sees "Try again". Parse or decrypt failures land in the last catch.
    /// </summary>
    private async void OnStartButtonClicked(object sender, EventArgs e)
    {
        string uuid = GetSystemUUID();
        string serverResponse = null;

        try
        {
            HttpClient client = new HttpClient();
            // The address comes from the LicenseURL setting and falls back to the built-in
            // default.
            string url = SettingsManager.Default.GetSetting("LicenseURL", "https://license-server.example/license/license.php");

            // Prepare the POST data
            var payload = new { uuid = uuid };
            // Sends a body of the form {"uuid": "..."}, where the value is whatever GetSystemUUID
            // returned, including its fallback text.
            string json = JsonSerializer.Serialize(payload);
            StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

            // Send the POST request
            HttpResponseMessage response = await client.PostAsync(url, content);

            if (response.IsSuccessStatusCode)
            {
                serverResponse = await response.Content.ReadAsStringAsync();

                // Creates the cache folder path if it is missing before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath));
                // The cache keeps the reply only in encrypted form, and the read path below
                // decrypts it with the matching helper.
                string encryptedData = EncryptionHelper.EncryptString(serverResponse);
                File.WriteAllText(LicenseFilePath, encryptedData);
            }
        }
        catch (Exception ex)
        {            
        }
        try
        {
            if (string.IsNullOrEmpty(serverResponse))
            {
                if (File.Exists(LicenseFilePath))
                {
                    string encryptedData = File.ReadAllText(LicenseFilePath);
                    serverResponse = EncryptionHelper.DecryptString(encryptedData);
                }
            }

            if (!string.IsNullOrEmpty(serverResponse))
            {
                using JsonDocument doc = JsonDocument.Parse(serverResponse);
                JsonElement root = doc.RootElement;

                // Check for expiryDate in the response and validate it against the system date
                if (root.TryGetProperty("expiryDate", out var expiryDateElement) &&
                    DateTime.TryParse(expiryDateElement.GetString(), out DateTime expiryDate))
                {
                    // Compared against local time: an expiry date earlier than now blocks entry,
                    // while a date still ahead opens the dashboard.
                    if (DateTime.Now > expiryDate)
                    {
                        await DisplayAlert("Software Updated Required", "Please update the software and contact the support team for further assistance.\n\nError Code: AIB#0001\nSystem Code: " + uuid, "OK");
                    }
                    else
                    {
                        await Navigation.PushAsync(new Dashboard());
                    }
                    // Either outcome ends here, so the retry alert below is shown only when no
                    // usable expiryDate was found.
                    return;
                }
            }

            await DisplayAlert("Error", "Try again.", "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "An unexpected error occurred", "OK");
        }
    }

    /// <summary>
    /// Reads the first UUID reported by the WMI class Win32_ComputerSystemProduct. A missing value
    /// or an empty result yields "UUID not found", and any exception yields "UUID error", so the
    /// caller always gets a non-null string.
    /// </summary>
    private string GetSystemUUID()
    {
        try
        {
            SelectQuery query = new SelectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    return mo["UUID"]?.ToString() ?? "UUID not found";
                }
            }
            return "UUID not found";
        }
        catch (Exception ex)
        {
            return "UUID error";
        }
    }
}
