/*
 * Checks for program and database updates. CheckForUpdatesAsync downloads the JSON manifest from
 * the address AppSettings.ServiceUrl gives and reads it with snake_case names. It compares the
 * offered program version with the assembly version; on macOS it uses the mac_program entry when
 * that entry is present. It compares the offered database version with the text in
 * database_version.txt in the data folder. SetInstalledDatabaseVersion writes that file; while the
 * file is absent, the installed database version is empty and any offered one counts as newer.
 * Failures come back as a result with Error set rather than as exceptions.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace HeroscapeCardManager.Services
{
    // Reads the maker's update manifest and compares it with what is installed.
    public static class UpdateService
    {
        public const string ManifestUrl = "https://updates.heroscapecardmanager.com/manifest.json";

        /// <summary>
        /// One client is shared across checks. A request exceeding 20 seconds throws, and the catch
        /// below turns that into Error.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public class UpdateInfo
        {
            public string Version { get; set; } = "";
            public string Released { get; set; } = "";
            public string[] Changelog { get; set; } = Array.Empty<string>();
            public string DownloadUrl { get; set; } = "";
        }

        // manifest.json: { "program": {...}, "mac_program": {...} (optional), "database": {...} },
        // each { "version", "released", "changelog": [..], "download_url" }.
        public class UpdateManifest
        {
            public UpdateInfo Program { get; set; } = new();
            public UpdateInfo? MacProgram { get; set; }
            public UpdateInfo Database { get; set; } = new();
        }

        public class UpdateCheckResult
        {
            public string? Error { get; set; }
            public bool ProgramUpdateAvailable { get; set; }
            public bool DatabaseUpdateAvailable { get; set; }
            public string InstalledProgramVersion { get; set; } = "";
            public string InstalledDatabaseVersion { get; set; } = "";
            public UpdateManifest? Manifest { get; set; }
            public UpdateInfo? MacProgramInfo { get; set; }
        }

        private static string DbVersionPath => Path.Combine(DatabaseService.GetDataFolder(), "database_version.txt");

        /// <summary>
        /// ToString(3) gives major.minor.build, e.g. "1.4.2" for assembly version 1.4.2.0. With no
        /// version, it reports "0.0.0".
        /// </summary>
        private static string InstalledProgramVersion =>
            typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        /// <summary>
        /// Returns empty when the file is missing, which IsNewer treats as nothing installed.
        /// </summary>
        private static string GetInstalledDatabaseVersion() =>
            File.Exists(DbVersionPath) ? File.ReadAllText(DbVersionPath).Trim() : "";

        /// <summary>
        /// Trimmed the same way the value is trimmed on read, so a stored version compares exactly.
        /// </summary>
        public static void SetInstalledDatabaseVersion(string version) =>
            File.WriteAllText(DbVersionPath, version.Trim());

        public static async Task<UpdateCheckResult> CheckForUpdatesAsync()
        {
            try
            {
                using var resp = await Http.GetAsync(AppSettings.ServiceUrl(ManifestUrl));
                string raw = await resp.Content.ReadAsStringAsync();
                // A non-success status becomes an Error such as "404 Not Found".
                if (!resp.IsSuccessStatusCode)
                    throw new Exception($"{(int)resp.StatusCode} {resp.ReasonPhrase}");

                // Malformed JSON throws here. A literal null gives a null manifest, which the
                // version check below rejects.
                var manifest = JsonSerializer.Deserialize<UpdateManifest>(raw,
                    new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true });
                if (string.IsNullOrWhiteSpace(manifest?.Program?.Version))
                    throw new Exception("The update manifest names no program version.");

                var result = new UpdateCheckResult
                {
                    InstalledProgramVersion = InstalledProgramVersion,
                    InstalledDatabaseVersion = GetInstalledDatabaseVersion(),
                    Manifest = manifest,
                    MacProgramInfo = OperatingSystem.IsMacOS() ? manifest.MacProgram : null,
                };
                // On macOS, the mac_program version is compared if that entry exists. Otherwise,
                // including on macOS without one, the program entry is compared.
                result.ProgramUpdateAvailable = IsNewer((result.MacProgramInfo ?? manifest.Program).Version, result.InstalledProgramVersion);
                // An absent database key keeps the empty default, whose blank version IsNewer
                // rejects. An explicit null is caught by the null check.
                result.DatabaseUpdateAvailable = manifest.Database != null && IsNewer(manifest.Database.Version, result.InstalledDatabaseVersion);
                return result;
            }
            catch (Exception ex)
            {
                // Only the message is kept; the installed versions and both flags stay at their
                // defaults.
                return new UpdateCheckResult { Error = ex.Message };
            }
        }

        // Dotted numbers compare as versions (1.10 > 1.9, 1.0 == 1.0.0); anything else by text.
        // Nothing installed counts as older than any offered version.
        private static bool IsNewer(string available, string installed)
        {
            if (string.IsNullOrWhiteSpace(available)) return false;
            // With a blank installed value, any non-blank offer counts as newer, e.g.
            // IsNewer("1.0", "") is true.
            if (string.IsNullOrWhiteSpace(installed)) return true;
            // A leading v is ignored, so "v1.10" against "1.9" parses to 1.10 and 1.9 and is newer
            // because minor 10 > 9. Version.TryParse needs at least two parts, so "2" against
            // "1.9" falls to the text comparison below.
            if (Version.TryParse(available.Trim().TrimStart('v', 'V'), out var a) && Version.TryParse(installed.Trim().TrimStart('v', 'V'), out var i))
                return Normal(a) > Normal(i);
            // Ordinal text order compares character codes: "beta2" beats "beta1", and "2" beats
            // "1.9" because '2' > '1'. A leading v is kept here.
            return string.CompareOrdinal(available.Trim(), installed.Trim()) > 0;
        }

        /// <summary>
        /// Version marks missing Build and Revision as -1, which would make 1.0 compare below
        /// 1.0.0. Raising them to 0 makes both 1.0.0.0.
        /// </summary>
        private static Version Normal(Version v) =>
            new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }
}
