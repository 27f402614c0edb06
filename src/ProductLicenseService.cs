/*
 * Decides whether the product may be used. A valid signed licence file wins; otherwise a per-user
 * trial runs for three days from first use. GetStatus and Import share one lock, and Import stores
 * pasted text only after it passes validation. The trial is kept as two copies of one record, one
 * beside the licence file and one in a roaming folder. Each copy is JSON encrypted with DPAPI for
 * the current Windows user and then base64-encoded. When neither copy exists a new trial starts;
 * otherwise both must exist and agree, and the later last-seen time is used to catch a clock
 * turned back. Every file is written to a temporary file first and then moved or replaced into
 * place.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Standard.Licensing;

namespace SqlDebugger.Poc.Extension
{
    internal sealed class ProductLicenseService
    {
        private static readonly TimeSpan TrialLength = TimeSpan.FromDays(3.0);
        /// <summary>
        /// Sets how far the clock may fall behind the last-seen time before the trial is refused.
        /// It also sets how old last-seen must be before the record is rewritten.
        /// </summary>
        private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5.0);
        /// <summary>
        /// Passed as extra entropy to both DPAPI Protect and Unprotect. If it changes, existing
        /// trial files can no longer be decrypted and the trial reports as expired.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SQLWire-Offline-License-State-v1");
        /// <summary>
        /// Used by VerifySignature unless the internal constructor is given a different key.
        /// </summary>
        private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEvL64+6mq+sHY4KEjt5U88IM1wCN1YLNTTc7kF4FhyeCAKbGySPFbVODU3SO7QxaX2bCICAU4g8V9HgmUdx/Jsg==";
        /// <summary>
        /// Licences must carry a MajorVersion at least this high. Trial statuses report this
        /// number.
        /// </summary>
        private const int ProductMajorVersion = 1;

        /// <summary>
        /// Serializes GetStatus and Import so a status read cannot run while a licence or trial
        /// file is being rewritten.
        /// </summary>
        private readonly object sync = new object();
        private readonly Func<DateTime> utcNow;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly string publicKey;
        private readonly string statePath;
        private readonly string markerPath;
        private readonly string licensePath;

        /// <summary>
        /// Keeps the trial state and the licence file in local application data, and the trial
        /// marker in roaming application data.
        /// </summary>
        public ProductLicenseService()
            : this(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SQLWire"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenriNia", "SQLWire"),
                () => DateTime.UtcNow)
        {
        }

        internal ProductLicenseService(string stateFolder, string markerFolder,
            Func<DateTime> utcNow, string validationPublicKey = null)
        {
            this.utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
            // A null, empty or whitespace-only key falls back to the built-in public key.
            publicKey = string.IsNullOrWhiteSpace(validationPublicKey) ? PublicKey : validationPublicKey;
            statePath = Path.Combine(stateFolder, "trial-state.dat");
            markerPath = Path.Combine(markerFolder, "trial-marker.dat");
            licensePath = Path.Combine(stateFolder, "sqlwire.license");
        }

        public ProductLicenseStatus GetStatus()
        {
            lock (sync)
            {
                ProductLicenseStatus license = ReadInstalledLicense();
                if (license != null)
                    return license;

                // Reached when no licence file exists or the stored one fails validation.
                return ReadTrialStatus();
            }
        }

        public ProductLicenseStatus Import(string licenseText)
        {
            if (string.IsNullOrWhiteSpace(licenseText))
                throw new ProductLicenseException("Paste the complete SQLWire licence text.");
            // Stops oversized input before it is parsed.
            if (licenseText.Length > 1000000)
                throw new ProductLicenseException("The licence file is unexpectedly large.");

            lock (sync)
            {
                // Validation throws before anything is written, so a rejected paste never replaces
                // the licence already stored.
                ProductLicenseStatus status = ValidateLicense(licenseText);
                WriteAtomically(licensePath, licenseText.Trim());
                return status;
            }
        }

        /// <summary>
        /// Returns null both when no file exists and when the stored text fails validation, so
        /// GetStatus falls back to the trial.
        /// </summary>
        private ProductLicenseStatus ReadInstalledLicense()
        {
            if (!File.Exists(licensePath))
                return null;

            try
            {
                return ValidateLicense(File.ReadAllText(licensePath, Encoding.UTF8));
            }
            catch
            {
                // A damaged old licence must never replace a still-valid public trial.
                return null;
            }
        }

        /// <summary>
        /// Checks run in this order: parse, signature, Product feature, Edition feature,
        /// MajorVersion, then Quantity. The first check that fails throws a ProductLicenseException
        /// with its message. For example, MajorVersion "2" passes because 2 is at least 1, while
        /// "0" or text that is not a number fails.
        /// </summary>
        private ProductLicenseStatus ValidateLicense(string licenseText)
        {
            License license;
            try
            {
                license = License.Load(licenseText);
            }
            catch (Exception ex)
            {
                throw new ProductLicenseException("This is not a readable SQLWire licence.", ex);
            }

            if (!license.VerifySignature(publicKey))
                throw new ProductLicenseException("The licence signature is invalid. The file may be incomplete or altered.");
            if (!string.Equals(license.ProductFeatures.Get("Product"), "SQLWire", StringComparison.Ordinal))
                throw new ProductLicenseException("This licence was issued for a different product.");
            if (!string.Equals(license.ProductFeatures.Get("Edition"), "Perpetual", StringComparison.Ordinal))
                throw new ProductLicenseException("This build requires a perpetual SQLWire licence.");

            int licensedMajor;
            if (!int.TryParse(license.ProductFeatures.Get("MajorVersion"), out licensedMajor) ||
                licensedMajor < ProductMajorVersion)
                throw new ProductLicenseException("This licence does not cover SQLWire version " + ProductMajorVersion + ".");
            if (license.Quantity < 1)
                throw new ProductLicenseException("The licence does not permit any installations.");

            // Reports the licensed major version rather than ProductMajorVersion. The licence id
            // uses the hyphenated GUID format, and customerName is null when the licence has no
            // customer.
            return new ProductLicenseStatus
            {
                ok = true,
                canUse = true,
                state = "licensed",
                message = "Perpetual licence",
                customerName = license.Customer?.Name,
                licenseId = license.Id.ToString("D"),
                licensedComputers = license.Quantity,
                majorVersion = licensedMajor
            };
        }

        private ProductLicenseStatus ReadTrialStatus()
        {
            // Marks the clock value as UTC without converting it, so it compares directly with the
            // stored times.
            DateTime now = DateTime.SpecifyKind(utcNow(), DateTimeKind.Utc);
            bool stateExists = File.Exists(statePath);
            bool markerExists = File.Exists(markerPath);

            // Neither copy exists, so this is a first run. A new record with a random id is
            // written to both locations.
            if (!stateExists && !markerExists)
            {
                var created = new TrialRecord
                {
                    installationId = Guid.NewGuid().ToString("N"),
                    startedUtc = now,
                    lastSeenUtc = now
                };
                SaveTrialRecord(created);
                return BuildTrialStatus(created, now);
            }

            // Exactly one copy is present. Deleting one file therefore ends the trial instead of
            // restarting it.
            if (!stateExists || !markerExists)
                return Expired("The local trial record is incomplete. Import a purchased licence to continue.");

            TrialRecord state;
            TrialRecord marker;
            // Any failure to read, base64-decode, decrypt or deserialize either copy is treated as
            // expired.
            try
            {
                state = ReadProtectedRecord(statePath);
                marker = ReadProtectedRecord(markerPath);
            }
            catch
            {
                return Expired("The local trial record could not be verified. Import a purchased licence to continue.");
            }

            // The id and start time must match exactly. The last-seen times may differ.
            if (string.IsNullOrWhiteSpace(state.installationId) ||
                !string.Equals(state.installationId, marker.installationId, StringComparison.Ordinal) ||
                state.startedUtc != marker.startedUtc)
            {
                return Expired("The local trial records do not match. Import a purchased licence to continue.");
            }

            DateTime lastSeen = state.lastSeenUtc > marker.lastSeenUtc ? state.lastSeenUtc : marker.lastSeenUtc;
            // With last-seen at 12:00, a clock reading of 11:54 gives 11:59, which is earlier, so
            // the trial expires. A reading of 11:56 gives 12:01 and the check passes.
            if (now + ClockTolerance < lastSeen)
                return Expired("The system clock moved backwards after the trial began. Import a purchased licence to continue.");

            // Rewrites both copies only once five minutes or more have passed, which limits disk
            // writes to at most one every five minutes of use.
            if (now - lastSeen >= ClockTolerance)
            {
                state.lastSeenUtc = now;
                SaveTrialRecord(state);
            }

            return BuildTrialStatus(state, now);
        }

        /// <summary>
        /// For example, 30 h 10 min remaining rounds up to 31 hours, which is more than 24, so the
        /// message shows ceil(31 / 24) = 2 days. With 20 minutes left, Max keeps the count at 1
        /// hour. The end time uses the round-trip "O" format.
        /// </summary>
        private static ProductLicenseStatus BuildTrialStatus(TrialRecord record, DateTime now)
        {
            DateTime trialEnds = record.startedUtc.Add(TrialLength);
            TimeSpan remaining = trialEnds - now;
            if (remaining <= TimeSpan.Zero)
                return Expired("Your three-day SQLWire trial has ended. Import a purchased licence to continue.", trialEnds);

            int remainingHours = Math.Max(1, (int)Math.Ceiling(remaining.TotalHours));
            return new ProductLicenseStatus
            {
                ok = true,
                canUse = true,
                state = "trial",
                message = remainingHours > 24
                    ? Math.Ceiling(remainingHours / 24.0) + " trial days remaining"
                    : remainingHours + " trial hours remaining",
                trialEndsUtc = trialEnds.ToString("O"),
                hoursRemaining = remainingHours,
                majorVersion = ProductMajorVersion
            };
        }

        /// <summary>
        /// ok stays true here, so callers must check canUse to decide whether the product may be
        /// used. trialEndsUtc is set only when an end time is passed in.
        /// </summary>
        private static ProductLicenseStatus Expired(string message, DateTime? trialEnds = null)
        {
            return new ProductLicenseStatus
            {
                ok = true,
                canUse = false,
                state = "expired",
                message = message,
                trialEndsUtc = trialEnds?.ToString("O"),
                hoursRemaining = 0,
                majorVersion = ProductMajorVersion
            };
        }

        /// <summary>
        /// Undoes WriteProtectedRecord: base64 text is decoded, decrypted for the current user with
        /// Entropy, and parsed as UTF-8 JSON. A JSON null becomes an InvalidDataException. All
        /// failures reach the catch in ReadTrialStatus.
        /// </summary>
        private TrialRecord ReadProtectedRecord(string path)
        {
            byte[] protectedData = Convert.FromBase64String(File.ReadAllText(path, Encoding.UTF8));
            byte[] bytes = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
            return json.Deserialize<TrialRecord>(Encoding.UTF8.GetString(bytes))
                ?? throw new InvalidDataException("The trial record is empty.");
        }

        /// <summary>
        /// Both copies always receive the same record, which keeps the matching checks in
        /// ReadTrialStatus passing.
        /// </summary>
        private void SaveTrialRecord(TrialRecord record)
        {
            WriteProtectedRecord(statePath, record);
            WriteProtectedRecord(markerPath, record);
        }

        private void WriteProtectedRecord(string path, TrialRecord record)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(record));
            byte[] protectedData = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            WriteAtomically(path, Convert.ToBase64String(protectedData));
        }

        /// <summary>
        /// Writes the content as UTF-8 without a byte-order mark to a sibling ".tmp" file first.
        /// File.Replace swaps it over an existing target without a backup, and File.Move is used
        /// when no target exists yet. CreateDirectory does nothing if the folder is already there.
        /// </summary>
        private static void WriteAtomically(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException("The storage path has no directory."));
            string temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, content, new UTF8Encoding(false));
            if (File.Exists(path))
                File.Replace(temporaryPath, path, null, true);
            else
                File.Move(temporaryPath, path);
        }

        /// <summary>
        /// Has the same shape in both the state file and the marker file.
        /// </summary>
        private sealed class TrialRecord
        {
            public string installationId { get; set; } = string.Empty;
            public DateTime startedUtc { get; set; }
            public DateTime lastSeenUtc { get; set; }
        }
    }
}
