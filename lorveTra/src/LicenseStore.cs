/*
 * Persists LicenseState as three signed copies and rebuilds one state from whichever copies can be
 * read and verified. Save serializes once, signs the JSON bytes with HMAC-SHA256, and writes the
 * same string to the registry and to both files, silently skipping any target that fails. Load
 * gathers every readable copy and drops those whose format or signature fails. It then merges
 * them: fields come from the highest Revision, but the trial start and last-seen time are the
 * extremes across all valid copies. Only storage and format errors are absorbed; other exceptions
 * propagate.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace lorveTra
{
    /// <summary>
    /// Its property names are the JSON field names inside each signed copy. A renamed property
    /// would therefore deserialize from older copies at its default value.
    /// </summary>
    internal sealed class LicenseState
    {
        // The state is stored in three copies. Every save bumps this number, so the most
        // recently saved copy is the one read (see LicenseStore.Load).
        public long Revision { get; set; }
        public DateTime TrialStartUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public string? Key { get; set; }
        public string? InstanceId { get; set; }
        /// <summary>
        /// This is null when no successful check is recorded, and LicenseManager then measures from
        /// TrialStartUtc.
        /// </summary>
        public DateTime? LastValidatedUtc { get; set; }
    }

    // Storage only - no timers, no network, no hooks into the app.
    // The state lives in three independent copies - registry under HKEY_CURRENT_USER\Software,
    // and two copies on disk - so a key survives losing any one of them.
    // Every copy is HMAC-signed with the salt below. A copy whose seal does not check out is
    // ignored instead of trusted. If the copies disagree the most recently saved one wins.
    internal static class LicenseStore
    {
        // Fixed salt for the HMAC seal. It stops casual edits, not determined reverse engineering.
        private static readonly byte[] MacKey =
            SHA256.HashData(Encoding.UTF8.GetBytes("lorveTra.state.v1|[salt]"));

        private const string RegistryPath = @"Software\lorveTra\Cache";
        private const string RegistryValue = "d";

        /// <summary>
        /// Because this is a property rather than a field, both paths are worked out again on every
        /// access.
        /// </summary>
        private static string[] FilePaths => new[]
        {
            // %ProgramData% is shared across profiles.
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "lorveTra", "app.dat"),
            // %LocalAppData% is a per-profile fallback in case the machine-wide copy cannot be written.
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lorveTra", "cache.dat")
        };

        // Returns null only when no copy is found at all (a true first run). Copies that exist
        // but cannot be trusted count as a tampered state: the trial is then already over, so
        // a damaged file can never give a fresh trial back.
        public static LicenseState? Load(DateTime nowUtc, int trialDays)
        {
            var raws = new List<string>();

            var registry = ReadRegistry();
            if (registry is not null) raws.Add(registry);
            foreach (var path in FilePaths)
            {
                var fileText = ReadFile(path);
                if (fileText is not null) raws.Add(fileText);
            }

            if (raws.Count == 0) return null;

            // Decode returns null for a wrong signature, bad base64 or bad JSON, so those copies
            // drop out here.
            var valid = raws.Select(Decode).Where(s => s is not null).Select(s => s!).ToList();
            if (valid.Count == 0)
            {
                // For example, with trialDays at 7 the trial start becomes eight days ago, so the
                // trial is already over. Key stays null, so Status is Demo.
                return new LicenseState { TrialStartUtc = nowUtc.AddDays(-(trialDays + 1)), LastSeenUtc = nowUtc };
            }

            // The newest saved copy wins; the trial start is the earliest any copy claims and the
            // last-seen time the latest, so turning the clock back cannot regrow the trial.
            var state = valid.OrderByDescending(s => s.Revision).First();
            // For example, copies at Revision 5 and 7 with trial starts on day 3 and day 1 give
            // the Revision 7 fields with the day 1 start.
            state.TrialStartUtc = valid.Min(s => s.TrialStartUtc);
            state.LastSeenUtc = valid.Max(s => s.LastSeenUtc);
            return state;
        }

        // Writes every copy; a copy that cannot be written is skipped.
        public static void Save(LicenseState state)
        {
            // Encoding once gives all three copies identical bytes and the same Revision.
            string raw = Encode(state);

            try
            {
                // CreateSubKey opens the key, or creates it when it is missing.
                using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
                key.SetValue(RegistryValue, raw, RegistryValueKind.String);
            }
            catch (Exception ex) when (IsStorageError(ex)) { }

            foreach (string path in FilePaths)
            {
                try
                {
                    // This creates the lorveTra folder when needed and does nothing if it already
                    // exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllText(path, raw);
                }
                catch (Exception ex) when (IsStorageError(ex)) { }
            }
        }

        /// <summary>
        /// Only these failures are absorbed; any other exception still escapes from Save,
        /// ReadRegistry or ReadFile.
        /// </summary>
        private static bool IsStorageError(Exception ex) => ex is IOException or UnauthorizedAccessException or System.Security.SecurityException;

        private static string? ReadRegistry()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
                // A missing key, a missing value, or a value that is not a string all read as
                // null, the same as having no copy.
                return key?.GetValue(RegistryValue) as string;
            }
            catch (Exception ex) when (IsStorageError(ex)) { return null; }
        }

        private static string? ReadFile(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch (Exception ex) when (IsStorageError(ex)) { return null; }
        }

        // "{base64 json}.{base64 signature}".
        private static string Encode(LicenseState state)
        {
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(state);
            byte[] sig = HMACSHA256.HashData(MacKey, json);
            // The base64 alphabet has no dot, so the single dot separates the two parts
            // unambiguously.
            return Convert.ToBase64String(json) + "." + Convert.ToBase64String(sig);
        }

        private static LicenseState? Decode(string raw)
        {
            try
            {
                // Trim drops whitespace or line breaks around the stored text. Anything other than
                // exactly one dot is rejected.
                string[] parts = raw.Trim().Split('.');
                if (parts.Length != 2) return null;

                byte[] json = Convert.FromBase64String(parts[0]);
                byte[] sig = Convert.FromBase64String(parts[1]);

                byte[] expected = HMACSHA256.HashData(MacKey, json);

                // The signatures are compared in constant time, and a length mismatch fails. The
                // JSON is deserialized only after the signature matches.
                return CryptographicOperations.FixedTimeEquals(sig, expected)
                    ? JsonSerializer.Deserialize<LicenseState>(json)
                    : null;
            }
            catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
        }
    }
}
