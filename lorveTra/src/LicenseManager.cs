/*
 * Decides whether the app runs as Trial, Licensed or Demo from a single in-memory LicenseState
 * that Initialize loads and Persist writes back after every change. Status is derived from the
 * trial start, the last successful online check, and a clock that only moves forward. Save and
 * export paths call EnsureCanSave, which throws in Demo. The activate, refresh and deactivate
 * methods call DodoClient, update the stored key and instance id, persist, and raise Changed so
 * listeners can redraw. Before Initialize, _state has a default TrialStartUtc, so Status would
 * report Demo.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace lorveTra
{
    public enum LicenseStatus { Trial, Licensed, Demo }

    /// <summary>
    /// Message is meant for display whether Ok is true or false.
    /// </summary>
    public sealed record LicenseResult(bool Ok, string Message);

    // Thrown when something that changes the file (new design, material, settings) is saved or
    // exported without a license. Callers show its message verbatim - it says how to fix it.
    public sealed class LicenseRequiredException : InvalidOperationException
    {
        public LicenseRequiredException()
            : base("Saving and exporting are turned off in demo mode. Enter a license key to unlock them.")
        { }
    }

    public static class LicenseManager
    {
        public const int TrialDays = 7;

        // How long a license may go without a successful online check before the app stops
        // trusting the machine and falls back to trial or demo mode.
        public const int OfflineGraceDays = 14;

        // Once a successful check is this fresh, a refresh pass skips contacting Dodo at all - this
        // is what keeps one ordinary person's status pings to Dodo rare.
        private static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(24);

        // Raised after the license state changes (e.g. the silent re-check finding the key was revoked).
        public static event Action? Changed;

        // true only the first time the app ever runs on this computer.
        public static bool IsFirstRun { get; private set; }

        private static LicenseState _state = new LicenseState();

        public static void Initialize()
        {
            var now = DateTime.UtcNow;
            // Load returns null only when no copy exists anywhere. A copy that exists but fails
            // its checks comes back as an already expired trial instead.
            var stored = LicenseStore.Load(now, TrialDays);

            IsFirstRun = stored == null;
            if (stored == null)
            {
                // True first run: the trial starts now.
                stored = new LicenseState { TrialStartUtc = now, LastSeenUtc = now };
            }

            _state = stored;
            // Saving at once writes every copy and bumps Revision, so a first run leaves its trial
            // start behind even if the app never reaches Shutdown.
            Persist();
        }

        // Saves the state once more when the app closes.
        public static void Shutdown()
        {
            Persist();
        }

        // The wall clock, as far forward as it has ever been observed. Turning the clock back
        // therefore cannot extend the trial or the offline grace period.
        private static DateTime EffectiveNow
        {
            get
            {
                var now = DateTime.UtcNow;
                // This getter writes the later time back into _state, so each read can advance
                // LastSeenUtc, and Persist relies on that. For example, if LastSeenUtc is noon and
                // the clock is set back to 9:00, this still returns noon.
                if (now > _state.LastSeenUtc) _state.LastSeenUtc = now;
                return _state.LastSeenUtc;
            }
        }

        private static bool HasLicense => !string.IsNullOrEmpty(_state.Key) && !string.IsNullOrEmpty(_state.InstanceId);

        /// <summary>
        /// A license with no recorded check is aged from the trial start, so both the 24-hour
        /// recheck and the 14-day grace are measured from that date.
        /// </summary>
        private static DateTime LastValidated => _state.LastValidatedUtc ?? _state.TrialStartUtc;

        public static LicenseStatus Status
        {
            get
            {
                // A license that is overdue for verification falls back to the trial test instead
                // of counting as Licensed. For example, with the trial started on day 0, this is
                // Trial until just before day 7 and Demo from then on.
                if (!HasLicense || NeedsVerification)
                    return EffectiveNow < _state.TrialStartUtc.AddDays(TrialDays) ? LicenseStatus.Trial : LicenseStatus.Demo;
                return LicenseStatus.Licensed;
            }
        }

        public static bool CanSave => Status != LicenseStatus.Demo;

        // True when a license has gone longer than OfflineGraceDays without a successful online
        // check; it then no longer counts as licensed.
        public static bool NeedsVerification => HasLicense && EffectiveNow - LastValidated > TimeSpan.FromDays(OfflineGraceDays);

        /// <summary>
        /// This rounds up, so 6.2 days remaining shows as 7 and a few minutes remaining shows as 1.
        /// Max keeps an expired trial at 0 instead of going negative.
        /// </summary>
        public static int TrialDaysLeft
            => Math.Max(0, (int)Math.Ceiling((_state.TrialStartUtc.AddDays(TrialDays) - EffectiveNow).TotalDays));

        // "AB12...9F3C" - enough to recognise a key without putting the whole thing in a screenshot.
        public static string? MaskedKey => _state.Key is { Length: > 8 } key ? key[..4] + "..." + key[^4..] : _state.Key;

        /// <summary>
        /// Licensed gets an empty suffix. The singular wording is used only when exactly one day is
        /// left.
        /// </summary>
        public static string TitleSuffix => Status switch
        {
            LicenseStatus.Trial => TrialDaysLeft == 1 ? " - Trial (1 day left)" : $" - Trial ({TrialDaysLeft} days left)",
            LicenseStatus.Demo => " - Demo mode",
            _ => ""
        };

        public static void EnsureCanSave()
        {
            // Status is evaluated at call time, so a trial that ends mid-session blocks the very
            // next save.
            if (!CanSave) throw new LicenseRequiredException();
        }

        // Re-checks an existing license at most once every RecheckInterval. Clears it on a
        // definite "it is no longer valid" answer from Dodo; keeps it on a timeout or server
        // error so nobody is locked out over the internet being slow.
        public static async Task<bool> RefreshAsync()
        {
            // Persisting before any early return means every call stores the advanced LastSeenUtc
            // and a new Revision, even when no check is due.
            Persist();

            if (!HasLicense) return false;
            // For example, a last check 10 hours ago returns here with no network call, while one
            // 25 hours ago goes on to ValidateAsync.
            if (EffectiveNow - LastValidated < RecheckInterval) return false;

            // The key is copied before the await so the comparison below can tell whether it
            // changed while the request was pending.
            string key = _state.Key!;
            string instanceId = _state.InstanceId!;

            var outcome = await DodoClient.ValidateAsync(key, instanceId);

            // The user typed a new key while this check was in flight.
            if (_state.Key != key) return false;

            switch (outcome)
            {
                case ValidateOutcome.Valid:
                    // This restarts both the 24-hour recheck window and the 14-day grace window
                    // from now.
                    _state.LastValidatedUtc = EffectiveNow;
                    Persist();
                    Changed?.Invoke();
                    return false;

                case ValidateOutcome.Invalid:
                    // Only a definite Invalid removes the key, and the true result tells the
                    // caller the license was taken away.
                    ClearLicense();
                    Changed?.Invoke();
                    return true;

                // Inconclusive leaves LastValidatedUtc unchanged, so the next call retries. After
                // 14 days with no Valid result, NeedsVerification drops the app back to trial or
                // demo.
                default:
                    return false;
            }
        }

        // Activates a key copied out of the purchase email. The instance id returned by Dodo is what
        // every later check runs under.
        public static async Task<LicenseResult> ActivateAsync(string? input)
        {
            // A null input is treated as empty, and surrounding whitespace from a pasted key is
            // removed.
            string key = (input ?? "").Trim();
            if (key.Length == 0) return new LicenseResult(false, "Enter your license key first.");
            // Only one key per computer is allowed; the existing instance must be released through
            // DeactivateAsync first.
            if (HasLicense) return new LicenseResult(false, "This computer is already licensed. Deactivate it first to use a different key.");

            // The machine name is sent only as the activation's label.
            var (call, instanceId, productId) = await DodoClient.ActivateAsync(key, Environment.MachineName);

            switch (call)
            {
                case LicenseCall.Ok:
                    // A key for a different product should not activate, whatever Dodo would say.
                    if (LicenseConfig.ExpectedProductId.Length > 0 && productId != LicenseConfig.ExpectedProductId)
                    {
                        // Just used a seat for nothing - hand it back.
                        await DodoClient.DeactivateAsync(key, instanceId!);
                        return new LicenseResult(false, "That key is for a different product.");
                    }

                    // Storing the key and instance id makes HasLicense true. Setting
                    // LastValidatedUtc counts the activation as a successful check, so the next
                    // online recheck is due in 24 hours.
                    _state.Key = key;
                    _state.InstanceId = instanceId;
                    _state.LastValidatedUtc = EffectiveNow;

                    Persist();
                    Changed?.Invoke();
                    return new LicenseResult(true, "Thank you! lorveTra is now fully unlocked on this computer.");

                case LicenseCall.NotFound:
                    return new LicenseResult(false, "That license key was not found. Check it and try again.");

                case LicenseCall.Forbidden:
                    return new LicenseResult(false, "This license key is not active. It may have been refunded or disabled. Contact " + LicenseConfig.SupportEmail + " if you think this is a mistake.");

                case LicenseCall.Unprocessable:
                    // This is Dodo's answer when the key's activation limit is already used up.
                    return new LicenseResult(false, $"This key is already activated on the maximum of {LicenseConfig.MaxDevices} computers. Deactivate it on one of them, or contact {LicenseConfig.SupportEmail}.");

                // Timeouts and network failures from DodoClient land here.
                case LicenseCall.Unreachable:
                    return new LicenseResult(false, "Could not reach the license server. Check your internet connection and try again.");

                default:
                    // This covers ServerError, including a 2xx reply that carried no instance id.
                    return new LicenseResult(false, "The license server had a problem. Please try again in a few minutes.");
            }
        }

        // Frees this computer's seat on the key.
        public static async Task<LicenseResult> DeactivateAsync()
        {
            if (!HasLicense) return new LicenseResult(false, "This computer is not licensed.");

            var call = await DodoClient.DeactivateAsync(_state.Key!, _state.InstanceId!);
            // Ok, or a key/instance the server no longer accepts, all mean this computer no longer
            // ties up a seat.
            if (call is LicenseCall.Ok or LicenseCall.NotFound or LicenseCall.Forbidden)
            {
                ClearLicense();

                Changed?.Invoke();
                return new LicenseResult(true, "This computer has been deactivated. You can now use the key on another computer.");
            }

            // Unreachable, Unprocessable and ServerError all leave the stored license in place so
            // the user can try again.
            return call == LicenseCall.Unreachable
                ? new LicenseResult(false, "Could not reach the license server. Connect to the internet and try again.")
                : new LicenseResult(false, "The license server had a problem. Please try again in a few minutes.");
        }

        private static void ClearLicense()
        {
            // Clearing LastValidatedUtc as well leaves no stale check time behind, and Status then
            // depends only on the trial dates.
            _state.Key = null;
            _state.InstanceId = null;
            _state.LastValidatedUtc = null;
            Persist();
        }

        private static void Persist()
        {
            // For example, if the copies were saved at Revision 41 and 42, Load prefers 42, so
            // every save must take a higher number than the last.
            _state.Revision++;
            // Reading EffectiveNow ratchets LastSeenUtc forward before saving.
            _ = EffectiveNow;
            LicenseStore.Save(_state);
        }

    }
}
