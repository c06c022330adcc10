/*
 * Decides whether the application may run on this machine by deriving a hardware fingerprint,
 * checking the stored activation key against keys recomputed from that fingerprint, and otherwise
 * falling back to a short trial counted from the first recorded start. State lives in settings
 * entries (InstallDate, LicenseType, ActivationKey, ActivationDate, LicenseGeneration) read and
 * written through SettingsService. A pipe-separated copy of key, type and date in a local file
 * restores those settings when the key entry is empty. ActivateAsync writes both stores and
 * GetLicenseStatusAsync reads them; once an annual key passes 365 days, the status check bumps the
 * generation counter, which changes the fingerprint every later key check uses.
 */
using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Welredex.Application.Services;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class LicensingService
{
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Path of the backup license file under the local application data folder, fixed once in the
    /// constructor.
    /// </summary>
    private readonly string _licenseFilePath;
    /// <summary>
    /// Trial length in days, compared against fractional elapsed days in GetLicenseStatusAsync and
    /// truncated days in GetRemainingTrialDaysAsync.
    /// </summary>
    private const int TrialDays = 3;

    public LicensingService(SettingsService settingsService)
    {
        _settingsService = settingsService;
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welredex");
        // Creating the folder here means SaveToLocalFile does not fail on a missing directory.
        if (!Directory.Exists(appData)) Directory.CreateDirectory(appData);
        _licenseFilePath = Path.Combine(appData, "license.bin");
    }

    /// <summary>
    /// Builds a 16-hex-character id by hashing the processor id and baseboard serial read through
    /// WMI with SHA-256. Missing properties become empty strings, so an id still forms. If any WMI
    /// or hashing step throws, the catch returns the machine name's hash code as 8 hex digits
    /// instead.
    /// </summary>
    public string GetDeviceId()
    {
        try
        {
            string processorId = "";
            string motherboardSn = "";

            // 1. Get Processor ID
            using (var searcher = new ManagementObjectSearcher("Select ProcessorId From Win32_Processor"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    processorId = mo["ProcessorId"]?.ToString() ?? "";
                    // Only the first returned instance is used.
                    break;
                }
            }

            // 2. Get Motherboard Serial
            using (var searcher = new ManagementObjectSearcher("Select SerialNumber From Win32_BaseBoard"))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    motherboardSn = mo["SerialNumber"]?.ToString() ?? "";
                    break;
                }
            }

            var hardwareId = $"Welredex-Hardware-{processorId}-{motherboardSn}";
            
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(hardwareId);
                var hash = sha.ComputeHash(bytes);
                // BitConverter gives dash-separated pairs; removing dashes leaves 64 hex
                // characters for the 32 hash bytes, of which the first 16 are kept.
                return BitConverter.ToString(hash).Replace("-", "").Substring(0, 16);
            }
        }
        catch
        {
            return Environment.MachineName.GetHashCode().ToString("X8");
        }
    }

    /// <summary>
    /// The first caller to find no stored date records the current UTC time in round-trip "O"
    /// format, so the trial clock starts at that first call.
    /// </summary>
    public async Task<DateTime> GetInstallDateAsync()
    {
        var dateStr = await _settingsService.GetSettingAsync("InstallDate", "");
        if (string.IsNullOrEmpty(dateStr))
        {
            dateStr = DateTime.UtcNow.ToString("O");
            await _settingsService.SetSettingAsync("InstallDate", dateStr);
        }
        // Parse throws FormatException on a stored value that is not a date, whereas
        // GetActivationDateAsync uses TryParse.
        return DateTime.Parse(dateStr);
    }

    public async Task<LicenseType> GetLicenseTypeAsync()
    {
        var val = await _settingsService.GetSettingAsync("LicenseType", "None");
        // Missing or unrecognised text maps to None instead of throwing.
        return Enum.TryParse<LicenseType>(val, out var type) ? type : LicenseType.None;
    }

    public async Task<DateTime?> GetActivationDateAsync()
    {
        var dateStr = await _settingsService.GetSettingAsync("ActivationDate", "");
        // Empty and unparsable entries both give null, which GetLicenseStatusAsync treats as no
        // annual activation.
        if (string.IsNullOrEmpty(dateStr)) return null;
        return DateTime.TryParse(dateStr, out var date) ? date : null;
    }

    /// <summary>
    /// Runs in a fixed order: restore from the file if needed, then the lifetime, annual and trial
    /// checks. The first check that passes decides the result, and Locked comes only when none do.
    /// The method can also write settings, both when restoring from the file and when rotating the
    /// generation.
    /// </summary>
    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        // Uses the generation-salted id, so keys issued before a rotation no longer match.
        var deviceId = await GetCurrentHardwareIdAsync();
        var savedKey = await _settingsService.GetSettingAsync("ActivationKey", "");
        var licenseType = await GetLicenseTypeAsync();
        var activationDate = await GetActivationDateAsync();

        // Fallback Recovery from Local File
        if (string.IsNullOrEmpty(savedKey) && File.Exists(_licenseFilePath))
        {
            try
            {
                var raw = File.ReadAllText(_licenseFilePath);
                var parts = raw.Split('|');
                // Content with fewer than three pipe-separated parts is ignored, and exceptions in
                // this block are swallowed.
                if (parts.Length >= 3)
                {
                    savedKey = parts[0];
                    licenseType = Enum.Parse<LicenseType>(parts[1]);
                    activationDate = DateTime.Parse(parts[2]);
                    
                    // Restore to settings
                    await _settingsService.SetSettingAsync("ActivationKey", savedKey);
                    await _settingsService.SetSettingAsync("LicenseType", licenseType.ToString());
                    await _settingsService.SetSettingAsync("ActivationDate", activationDate.Value.ToString("O"));
                }
            }
            catch { }
        }

        // 1. Check Lifetime
        if (licenseType == LicenseType.Lifetime && !string.IsNullOrEmpty(savedKey))
        {
            // A lifetime key that does not match the current id falls through to the annual and
            // trial checks.
            if (ValidateLifetimeKey(deviceId, savedKey)) return LicenseStatus.Activated;
        }

        // 2. Check Annual
        if (licenseType == LicenseType.Annual && activationDate != null)
        {
            var timeSinceActivation = DateTime.UtcNow - activationDate.Value;
            // The expected annual key is recomputed from the year of the stored activation date.
            var isKeyStillValid = ValidateAnnualKey(deviceId, activationDate.Value.Year, savedKey);
            
            // With a matching key, 200 days since activation gives Activated and 400 days gives
            // Expired after rotation. A non-matching key at any age falls through to the trial
            // check.
            if (timeSinceActivation.TotalDays <= 365 && isKeyStillValid) return LicenseStatus.Activated;
            if (timeSinceActivation.TotalDays > 365 && isKeyStillValid)
            {
                // Force Rotate Key due to expiry
                await RotateGenerationAsync();
                return LicenseStatus.Expired;
            }
        }

        // 3. Check Trial
        var installDate = await GetInstallDateAsync();
        // Elapsed days are fractional, so 3.5 days after install exceeds TrialDays and ends in
        // Locked.
        var daysSinceInstall = (DateTime.UtcNow - installDate).TotalDays;
        
        if (daysSinceInstall <= TrialDays) return LicenseStatus.Trial;

        return LicenseStatus.Locked;
    }

    /// <summary>
    /// Salts the device id with the LicenseGeneration setting (default "0") and rehashes it to 16
    /// hex characters; generation 2, for example, hashes "&lt;id&gt;-GEN-2". Keys are generated and
    /// validated against this id.
    /// </summary>
    public async Task<string> GetCurrentHardwareIdAsync()
    {
        var baseId = GetDeviceId();
        var gen = await _settingsService.GetSettingAsync("LicenseGeneration", "0");
        var combined = $"{baseId}-GEN-{gen}";
        
        using (var sha = SHA256.Create())
        {
            var bytes = Encoding.UTF8.GetBytes(combined);
            var hash = sha.ComputeHash(bytes);
            return BitConverter.ToString(hash).Replace("-", "").Substring(0, 16);
        }
    }

    /// <summary>
    /// If the stored generation is not an integer, nothing is changed, so the key and date stay as
    /// they are; LicenseType is never cleared here.
    /// </summary>
    private async Task RotateGenerationAsync()
    {
        var genStr = await _settingsService.GetSettingAsync("LicenseGeneration", "0");
        if (int.TryParse(genStr, out var gen))
        {
            gen++;
            await _settingsService.SetSettingAsync("LicenseGeneration", gen.ToString());
            // Reset keys
            await _settingsService.SetSettingAsync("ActivationKey", "");
            await _settingsService.SetSettingAsync("ActivationDate", "");
        }
    }

    public bool ValidateAnnualKey(string deviceId, int year, string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        var expectedKey = GenerateAnnualKey(deviceId, year);
        // The comparison ignores case because generated keys are upper-cased, so a key typed in
        // lower case still matches.
        return string.Equals(key, expectedKey, StringComparison.OrdinalIgnoreCase);
    }

    public bool ValidateLifetimeKey(string deviceId, string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        var expectedKey = GenerateLifetimeKey(deviceId);
        return string.Equals(key, expectedKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Annual keys are 16 characters and lifetime keys 20, which is why ActivateAsync tries the
    /// lifetime check only for keys of 20 or more characters.
    /// </summary>
    private string GenerateAnnualKey(string deviceId, int year)
    {
        var raw = $"Welredex-Annual-{year}-{deviceId}";
        return Encrypt(raw, "ANNUAL_KEY_SECRET_PLACEHOLDER").Substring(0, 16);
    }

    private string GenerateLifetimeKey(string deviceId)
    {
        var raw = $"Welredex-Lifetime-Forever-{deviceId}";
        return Encrypt(raw, "LIFETIME_KEY_SECRET_PLACEHOLDER").Substring(0, 20);
    }

    /// <summary>
    /// Encrypts with AES-CBC using the SHA-256 of the passphrase as a 256-bit key and a fixed IV,
    /// so the same text always yields the same output, which the key checks rely on. The annual
    /// text is 37 bytes (21-character prefix plus a 16-character id), padded to 48 cipher bytes and
    /// 64 Base64 characters; dropping '+', '/' and '=' and upper-casing leaves the string that
    /// callers slice.
    /// </summary>
    private string Encrypt(string text, string key)
    {
        using (Aes aes = Aes.Create())
        {
            var keyBytes = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key));
            var iv = new byte[16]; // Static IV for predictable key generation
            
            aes.Key = keyBytes;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using (var encryptor = aes.CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                byte[] result = encryptor.TransformFinalBlock(data, 0, data.Length);
                return Convert.ToBase64String(result).Replace("+", "").Replace("/", "").Replace("=", "").ToUpper();
            }
        }
    }

    /// <summary>
    /// Tries the lifetime check first, only for keys of 20 or more characters, then the annual
    /// check for the current local year. On a match, key, type and UTC activation time go into
    /// settings and the backup file. When neither check matches, it returns false and writes
    /// nothing.
    /// </summary>
    public async Task<bool> ActivateAsync(string key)
    {
        var deviceId = await GetCurrentHardwareIdAsync();
        var currentYear = DateTime.Now.Year;

        // Check Lifetime Key
        if (key.Length >= 20 && ValidateLifetimeKey(deviceId, key))
        {
            var now = DateTime.UtcNow;
            await _settingsService.SetSettingAsync("ActivationKey", key);
            await _settingsService.SetSettingAsync("LicenseType", LicenseType.Lifetime.ToString());
            await _settingsService.SetSettingAsync("ActivationDate", now.ToString("O"));
            await SaveToLocalFile(key, LicenseType.Lifetime, now);
            return true;
        }

        // Check Annual Key
        if (ValidateAnnualKey(deviceId, currentYear, key))
        {
            var now = DateTime.UtcNow;
            await _settingsService.SetSettingAsync("ActivationKey", key);
            await _settingsService.SetSettingAsync("LicenseType", LicenseType.Annual.ToString());
            await _settingsService.SetSettingAsync("ActivationDate", now.ToString("O"));
            await SaveToLocalFile(key, LicenseType.Annual, now);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Writes "key|type|date" in the layout that GetLicenseStatusAsync splits; write errors are
    /// ignored, so activation still succeeds through settings alone.
    /// </summary>
    private async Task SaveToLocalFile(string key, LicenseType type, DateTime date)
    {
        try
        {
            var data = $"{key}|{type}|{date:O}";
            await File.WriteAllTextAsync(_licenseFilePath, data);
        }
        catch { }
    }

    public async Task<int> GetRemainingTrialDaysAsync()
    {
        var installDate = await GetInstallDateAsync();
        var daysPassed = (DateTime.UtcNow - installDate).TotalDays;
        // Elapsed days are truncated, so 1.7 days gives 3 - 1 = 2 remaining, and anything past 3
        // days clamps to 0.
        var days = TrialDays - (int)daysPassed;
        return days < 0 ? 0 : days;
    }

    public async Task<int?> GetRemainingLicenseDaysAsync()
    {
        if (await GetLicenseTypeAsync() != LicenseType.Annual) return null;
        var activationDate = await GetActivationDateAsync();
        if (activationDate == null) return null;

        var usedDays = (DateTime.UtcNow - activationDate.Value).TotalDays;
        // Uses the same truncation over 365 days; 364.9 used days shows 1 remaining.
        var remaining = 365 - (int)usedDays;
        return remaining < 0 ? 0 : remaining;
    }

    public async Task<DateTime?> GetLicenseExpiryDateAsync()
    {
        if (await GetLicenseTypeAsync() != LicenseType.Annual) return null;
        var activationDate = await GetActivationDateAsync();
        // Null when no activation date is stored.
        return activationDate?.AddDays(365);
    }

    /// <summary>
    /// Returns a status label in Arabic for display. It calls GetLicenseStatusAsync, so it can
    /// restore settings or rotate the generation as a side effect; only the Trial text includes the
    /// remaining days.
    /// </summary>
    public async Task<string> GetLicenseInfoAsync()
    {
        var status = await GetLicenseStatusAsync();
        var type = await GetLicenseTypeAsync();

        return status switch
        {
            LicenseStatus.Activated => type == LicenseType.Lifetime ? "مفعّل (مدى الحياة)" : "مفعّل (سنوي)",
            LicenseStatus.Trial => $"فترة تجريبية ({await GetRemainingTrialDaysAsync()} أيام متبقية)",
            LicenseStatus.Expired => "منتهي الصلاحية - يرجى التجديد",
            LicenseStatus.Locked => "مقفل - يرجى التفعيل",
            _ => "غير معروف"
        };
    }

    /// <summary>
    /// Produces the key that ActivateAsync accepts, and deviceId must be the generation-salted id
    /// from GetCurrentHardwareIdAsync. Annual keys default to the current local year, and any other
    /// type returns an empty string.
    /// </summary>
    public string GenerateKeyForDevice(string deviceId, LicenseType type, int? year = null)
    {
        switch (type)
        {
            case LicenseType.Annual:
                return GenerateAnnualKey(deviceId, year ?? DateTime.Now.Year);
            case LicenseType.Lifetime:
                return GenerateLifetimeKey(deviceId);
            default:
                return "";
        }
    }
}
