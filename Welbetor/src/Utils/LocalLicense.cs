/*
 * Works out the app's license level from two files in the application data directory. The install
 * file's creation time starts a trial window, and a stored email with a version-prefixed RSA
 * signature raises the level to Standard. The level, the email and both file times are memoized in
 * static fields. The getters call InitializeLocalLicence while their field still holds its
 * sentinel, and Reset restores the sentinels so the next read reloads from disk. Disk reads and
 * writes run under ioLock.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welbetor.Utils;

public static class LocalLicense {
    private const string InstallFile = "install.txt";
    private const string ValidationFile = "validation.json";
    public const int TrialDays = 14;
    public const int NagReliefDays = 2;
    private const string UserLicensePublicKey = """
-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAkTV7IXrTQk9qmaI9kC1m
GhD17gzQFLi9+vaFgpABFQRKvhrMKwD2bjK56WhxCj5wh/1ghwGf9CNiIfVCyxG7
aJKCtCxRxgcihb/WRumFQAgOpvX17jzp+8CsHftLMzmQrHECocZEj85tsExU0cn6
5phL2MqaRIB3TOtaZ6isplHtgrhUZKoKNRrRR41MKLFL/KDrOq8BiehjFFSlhehM
FdBvww/HjqHV7zNPxpeb6ivC6N0C7PLh9ATELTHA0idjfOEjy4KuDn2xYwNPfAqf
4GuGzD0uleZ5mp++CNv9y1E7ZwrpDMltJd3zSuOTUrAUB7+5+RTLn0MMx169rbyN
TwIDAQAB
-----END PUBLIC KEY-----
""";
    /// <summary>
    /// Only these prefixes, before the slash of a compound message, are accepted.
    /// </summary>
    private static readonly List<string> AcceptableVersions = new List<string>() {"2.x"};
	private static string localEmail = String.Empty;
	private static UserLicenseLevel localLevel = UserLicenseLevel.Undefined;
	private static DateTime memoInstalledOn = DateTime.MinValue;
	private static DateTime memoModifiedOn = DateTime.MinValue;
	private static object ioLock = new Object();
    
    public static UserLicenseOrigin Origin
    {
        get {
            if (localLevel == UserLicenseLevel.Undefined) {
                LocalLicense.InitializeLocalLicence();
            }

            return UserLicenseOrigin.Local;
        }
    }

    public static UserLicenseLevel Level
    {
        get {
            if (localLevel == UserLicenseLevel.Undefined) {
                LocalLicense.InitializeLocalLicence();
            }

            return localLevel;
        }
    }

    /// <summary>
    /// This is keyed on the email sentinel rather than the level. After Reset(email) with a
    /// non-empty email, it returns that email without reloading.
    /// </summary>
    public static string Email
    {
        get {
            if (localEmail == string.Empty) {
                LocalLicense.InitializeLocalLicence();
            }

            return localEmail;
        }
    }

    public static DateTime InstalledOn
    {
        get {
            if (memoInstalledOn == DateTime.MinValue) {
                LocalLicense.InitializeLocalLicence();
            }

            return memoInstalledOn;
        }
    }

    public static DateTime ModifiedOn
    {
        get {
            if (memoModifiedOn == DateTime.MinValue) {
                LocalLicense.InitializeLocalLicence();
            }

            return memoModifiedOn;
        }
    }

    /// <summary>
    /// Counts the days left between install time plus 14 days and now, rounded up. For example,
    /// 13.2 days remaining reports 14, and anything past expiry reports 0.
    /// </summary>
    public static uint TrialDaysLeft
    {
        get {
            var installedAt = LocalLicense.InstalledOn;
            var now = DateTime.Now;
            var trialPeriod = new TimeSpan(TrialDays, 0, 0, 0);
            var trialExpiryDate = installedAt + trialPeriod;

            if (trialExpiryDate > now) {
                return (uint)Math.Ceiling((trialExpiryDate - now).TotalDays);
            }
            
            return 0;
        }
    }

    /// <summary>
    /// Returns true once more than NagReliefDays have passed since the install file was last
    /// written. It then touches that file and clears the memo, so the next nag waits another two
    /// days.
    /// </summary>
    public static bool IsNagTime()
    {
        lock (ioLock) {
            var now = DateTime.UtcNow;
            var nagPeriod = new TimeSpan(NagReliefDays, 0, 0, 0);
            var isNag = LocalLicense.ModifiedOn + nagPeriod < now;

            if (isNag) {
                var installFilePath = Path.Combine(Settings.ApplicationDataDirectory, LocalLicense.InstallFile);
                // Only the write time changes, so the trial start, read from the creation time,
                // stays put.
                File.SetLastWriteTimeUtc(installFilePath, now);
                LocalLicense.Reset();
            }

            return isNag;
        }
    }

    public static void Reset()
    {
        LocalLicense.Reset(string.Empty);
    }

    /// <summary>
    /// Restores the sentinels that make the getters reload. The email passed in is the cached email
    /// until that reload.
    /// </summary>
    public static void Reset(string email)
    {
		LocalLicense.localEmail = email;
		LocalLicense.localLevel = UserLicenseLevel.Undefined;
		LocalLicense.memoInstalledOn = DateTime.MinValue;
		LocalLicense.memoModifiedOn = DateTime.MinValue;
    }

    /// <summary>
    /// A compound message has the form version/hex. The hex decodes to an RSA PKCS#1 v1.5 signature
    /// over the SHA-256 of the UTF-8 email, and it is checked against the embedded public key. A
    /// split, version or hex failure returns false before any crypto runs.
    /// </summary>
    public static bool ValidateCompoundMessage(string email, string compoundMessage)
    {
        var validationSucceeded = false;
        var emailBytes = Encoding.UTF8.GetBytes(email);

        var splitResult = SplitCompoundMessage(compoundMessage);
        var version = splitResult[0];
        var signedMessageHex = splitResult[1];

        if (version == String.Empty || signedMessageHex == String.Empty) {
            return false;
        }

        byte[] signedMessageBytes;
        try {
            signedMessageBytes = Convert.FromHexString(signedMessageHex);
        }
        catch (FormatException) {
            return false;
        }

        using (RSACryptoServiceProvider rsaCSP = new RSACryptoServiceProvider(2048)) {
            rsaCSP.ImportFromPem(UserLicensePublicKey.ToCharArray());

            byte[] emailHash = SHA256.HashData(emailBytes);

            validationSucceeded = rsaCSP.VerifyHash(emailHash, signedMessageBytes, HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }

        return validationSucceeded;
    }

    /// <summary>
    /// Verification runs before anything is written, so an invalid message leaves validation.json
    /// untouched. On success the file is replaced and the memo is reset with the new email, so the
    /// next read reloads as Standard.
    /// </summary>
    public static void WriteLicense(string email, string compoundMessage)
    {
        lock (LocalLicense.ioLock) {
            var isValid = LocalLicense.ValidateCompoundMessage(email, compoundMessage);
            var splitResult = LocalLicense.SplitCompoundMessage(compoundMessage);
            var version = splitResult[0];
            var signedMessageHex = splitResult[1];
            if (version == string.Empty || signedMessageHex == string.Empty) {
                return;
            }

            if (isValid) {
                var json = new LocalJsonValidation {
                    Email = email,
                    CompoundMessage = compoundMessage,
                };
                var jsonString = JsonSerializer.Serialize(json);
                File.WriteAllText(Path.Combine(Settings.ApplicationDataDirectory, LocalLicense.ValidationFile),
                    jsonString);
                LocalLicense.Reset(email);
            }
        }
    }

    /// <summary>
    /// Splits on '/' into exactly two parts and checks the version. Anything else gives two empty
    /// strings, which callers treat as rejection. "2.x/ABCD" gives ["2.x", "ABCD"], while
    /// "1.x/ABCD" and "a/b/c" give empties.
    /// </summary>
    private static string[] SplitCompoundMessage(string signedMessageHex)
    {
        var splitOnVersion = signedMessageHex.Split("/").ToList();
        if (splitOnVersion.Count != 2) {
            return [string.Empty, string.Empty];
        }

        var version = splitOnVersion[0];
        var signature = splitOnVersion[1];
        if (!AcceptableVersions.Contains(version)) {
            return [string.Empty, string.Empty];
        }
        return [version, signature];
    }

    /// <summary>
    /// Creates the install file on first run, so its creation time marks the trial start. It writes
    /// validation.json as "{}" so that deserialization has an object to read.
    /// </summary>
    public static void InitializeLocalLicence()
    {
        lock (LocalLicense.ioLock) {
            var installFilePath = Path.Combine(Settings.ApplicationDataDirectory, LocalLicense.InstallFile);
            if (!File.Exists(installFilePath)) {
                File.WriteAllText(installFilePath, string.Empty);
            }

            LocalLicense.memoInstalledOn = File.GetCreationTime(installFilePath);
            LocalLicense.memoModifiedOn = File.GetLastWriteTime(installFilePath);

            var trialPeriod = new TimeSpan(TrialDays, 0, 0, 0);
            var now = DateTime.Now;
            // Within 14 days of install the level is Trial, and after that Personal, unless the
            // stored license below verifies.
            if (LocalLicense.memoInstalledOn + trialPeriod > now) {
                LocalLicense.localLevel = UserLicenseLevel.Trial;
                LocalLicense.localEmail = string.Empty;
            }
            else {
                LocalLicense.localLevel = UserLicenseLevel.Personal;
                LocalLicense.localEmail = string.Empty;
            }

            var jsonFilePath = Path.Combine(Settings.ApplicationDataDirectory, LocalLicense.ValidationFile);
            if (!File.Exists(jsonFilePath)) {
                File.WriteAllText(jsonFilePath, "{}");
            }

            // FileShare.None keeps other handles out while the file is read. An object whose email
            // or message is missing, or that fails verification, leaves the trial-based level in
            // place.
            using (FileStream fs = File.Open(jsonFilePath, FileMode.Open, FileAccess.Read, FileShare.None)) {
                var json = JsonSerializer.Deserialize<LocalJsonValidation>(fs);
                if (json?.Email != null && json.CompoundMessage != null &&
                    LocalLicense.ValidateCompoundMessage(json.Email, json.CompoundMessage)) {
                    LocalLicense.localLevel = UserLicenseLevel.Standard;
                    LocalLicense.localEmail = json.Email;
                }
            }
        }
    }
}

/// <summary>
/// Shape of validation.json. Both properties stay null when it is read from the "{}" placeholder.
/// </summary>
public class LocalJsonValidation
{
    public string Email { get; set; }
    public string CompoundMessage { get; set; }
}
