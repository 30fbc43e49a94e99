using System.IO;
using System.Text.Json;
using HeroscapeCardManager.Models;

namespace HeroscapeCardManager.Services
{
    public class UserScanSettings
    {
        public string UserProvider { get; set; } = "gemini"; // "gemini", "openai", or "claude"
        public string AiProvider { get; set; } = "gemini"; // "gemini", "openai", or "claude"

        public string UserApiKey { get; set; } = "";
        public string AiModel { get; set; } = "gemini-3.5-flash";
        public string AiApiKey { get; set; } = "";

        public bool UseRenegadePoints { get; set; } = false;

        // When set (e.g. "http://127.0.0.1:8765"), AI and update requests go here instead, same paths.
        public string ServiceBaseUrl { get; set; } = "";
    }

    public static class AppSettings
    {
        private static string SettingsPath
        {
            get { return Path.Combine(DatabaseService.GetDataFolder(), "settings.json"); }
        }

        public static UserScanSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    string json = File.ReadAllText(SettingsPath);
                    var loaded = JsonSerializer.Deserialize<UserScanSettings>(json);
                    if (loaded != null) return loaded;
                }
            }
            catch { /* fall back to defaults */ }
            return new UserScanSettings();
        }

        public static void Save(UserScanSettings settings)
        {
            try
            {
                var opts = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(settings, opts);
                File.WriteAllText(SettingsPath, json);
            }
            catch { /* ignore */ }
        }

        // The URL a service request goes to: the provider's/update host's own, or the same path on ServiceBaseUrl.
        public static string ServiceUrl(string url)
        {
            string baseUrl = Load().ServiceBaseUrl;
            return string.IsNullOrWhiteSpace(baseUrl) ? url : baseUrl.TrimEnd('/') + new System.Uri(url).PathAndQuery;
        }

        public static bool HasUserKey()
        {
            return !string.IsNullOrWhiteSpace(Load().UserApiKey);
        }
    }
}
