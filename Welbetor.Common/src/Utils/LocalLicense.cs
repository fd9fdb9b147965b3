using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Web;

namespace Welbetor.Utils;

/// <summary>
/// This class is responsible for checking and managing local license validation.
/// </summary>
public static class LocalLicense
{
	private static int TrialDays = 14;
	private const int NagReliefDays = 7;
	private const string InstallFile = "install.txt";
	private const string ValidationFile = "validation.json";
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

    private static readonly List<string> AcceptableVersions =
    [
		"2.x"
    ];

	/// <summary>
	/// Overrides the default trial days value with a new user defined value.
	/// </summary>
	/// <param name="days"></param>
	public static void SetTrialDays(int days)
	{
		// Initializing first makes sure the validation file and install file exist before the
		// trial length changes. Reset below then discards the cached level, so it is worked out
		// again with the new day count.
		if (localLevel == UserLicenseLevel.Undefined)
		{
			InitializeLocalLicence();
		}

		using (ioLock.EnterScope())
		{
			TrialDays = days;
		}

		Reset();
	}

	private static string localEmail = string.Empty;

	private static UserLicenseLevel localLevel = UserLicenseLevel.Undefined;

	/// <summary>
	/// Returns the current validation state of the local license.
	/// </summary>
	public static UserLicenseLevel Level
	{
		get
		{
			if (localLevel == UserLicenseLevel.Undefined)
			{
				InitializeLocalLicence();
			}

			return localLevel;
		}
	}

	/// <summary>
	/// If we have a user license stored in the local file system, return that. Else return nothing.
	/// </summary>
	/// <returns></returns>
	public static string Email
	{
		get
		{
			// An empty email is the normal state without a licence, so every read re-initializes
			// from disk until a licence is stored.
			if (localEmail == string.Empty)
			{
				InitializeLocalLicence();
			}

			return localEmail;
		}
	}

	private static DateTime memoInstalledOn = DateTime.MinValue;

	/// <summary>
	/// The time we installed the local license file, which is the day we set it up.
	/// </summary>
	/// <returns></returns>
	public static DateTime InstalledOn
	{
		get
		{
			if (memoInstalledOn == DateTime.MinValue)
			{
				InitializeLocalLicence();
			}

			return memoInstalledOn;
		}
	}

	private static DateTime memoModifiedOn = DateTime.MinValue;

	/// <summary>
	/// The date when we last modified the local license file.
	/// </summary>
	/// <returns></returns>
	public static DateTime ModifiedOn
	{
		get
		{
			if (memoModifiedOn == DateTime.MinValue)
			{
				InitializeLocalLicence();
			}

			return memoModifiedOn;
		}
	}

	/// <summary>
	/// During the trial, return the number of days left.
	/// </summary>
	public static uint TrialDaysLeft
	{
		get
		{
			var started = TrialStartedOn;
			if (started is null)
			{
				return 0;
			}

			var currentTime = DateTime.Now;
			var trialTimeSpan = new TimeSpan(TrialDays, 0, 0, 0);
			var end = started.Value.LocalDateTime + trialTimeSpan;
			if (end > currentTime)
			{
				// Rounds partial days up, so 13.2 days remaining is reported as 14, and any time
				// left at all is reported as at least 1.
				return (uint)Math.Ceiling((end - currentTime).TotalDays);
			}

			return 0;
		}
	}

	private static DateTimeOffset? memoTrialStartedOn = null;

	/// <summary>
	/// The DateTimeOffset when the trial began.  If the license has not yet been read,
	/// and you call here, we'll initialize the license first.
	/// </summary>
	public static DateTimeOffset? TrialStartedOn
	{
		get
		{
			if (localLevel == UserLicenseLevel.Undefined)
			{
				InitializeLocalLicence();
			}

			return memoTrialStartedOn;
		}
	}

	private static DateTimeOffset? memoPurchasedOn = null;

	/// <summary>
	/// The DateTimeOffset when the purchase was completed.  It is only set if WelbeTor
	/// has been purchased.
	/// </summary>
	public static DateTimeOffset? PurchasedOn
	{
		get
		{
			if (localLevel == UserLicenseLevel.Undefined)
			{
				InitializeLocalLicence();
			}

			return memoPurchasedOn;
		}
	}

	private static string? memoEntitledSource = null;

    /// <summary>
    /// True if the user obtained a grandfathered-in license.
    /// </summary>
    public static bool IsGrandfathered
	{
		get
		{
			if (localLevel == UserLicenseLevel.Undefined)
			{
				InitializeLocalLicence();
			}

			return !string.IsNullOrEmpty(memoEntitledSource);
		}
	}

    /// <summary>
    /// Silently persists <paramref name="source"/> to the JSON validation file as the
    /// EntitledSource for this installation, unless one is already recorded.
    /// No-ops if the source is null or empty.  Updates memoEntitledSource so it reflects the
    /// accepted value in memory too.
    /// </summary>
    public static void WriteEntitlement(string source)
	{
		if (string.IsNullOrEmpty(source))
		{
			return;
		}

		using (ioLock.EnterScope())
		{
			var validation = ReadValidation();
			// The first entitlement recorded is kept for good, and later sources are ignored.
			if (!string.IsNullOrEmpty(validation.EntitledSource))
			{
				return; // already has an entitlement value: never overwrite it.
			}

			validation.EntitledSource = source;
			validation.EntitledOn = DateTimeOffset.UtcNow;
			WriteValidation(validation);
			memoEntitledSource = source;
		}
	}

	/// <summary>
	///	Stamps the local validation file with the current time as the PurchasedOn value.
	/// </summary>
	public static void WritePurchase()
	{
		using (ioLock.EnterScope())
		{
			var validation = ReadValidation();
			validation.PurchasedOn = DateTimeOffset.UtcNow;
			WriteValidation(validation);
			memoPurchasedOn = validation.PurchasedOn;
		}
	}

	/// <summary>
	/// Stamps the local validation file with the current time as the TrialStartedOn value.
	/// Returns false if a trial was already recorded before this call; in that case nothing
	/// is written and the on-disk value is left untouched.  Returns true on a fresh stamp.
	/// Resets the in-memory license cache on success so Level, TrialStartedOn, etc. pick up
	/// the new value on the next read.
	/// </summary>
	public static bool StartTrial()
	{
		using (ioLock.EnterScope())
		{
			var validation = ReadValidation();

			// A trial can start only once per validation file, so a second call cannot move the
			// start date forward.
			if (validation.TrialStartedOn is not null)
			{
				return false;
			}

			validation.TrialStartedOn = DateTimeOffset.UtcNow;
			WriteValidation(validation);
		}

		// Runs outside the lock. Reset takes ioLock again, and the next property read rebuilds the
		// cache from disk.
		Reset();
		return true;
	}

	private static LocalJsonValidation ReadValidation()
	{
		var path = Path.Combine(Settings.ApplicationLocalApplicationData, ValidationFile);

		if (!File.Exists(path))
		{
			// Creates an empty JSON object so that later reads find a file. The defaults are
			// returned without reading it back.
			File.WriteAllText(path, "{}");
			return new LocalJsonValidation();
		}

		try
		{
			// FileShare.None means a second process reading at the same moment gets an exception,
			// and that lands in the catch below as an empty record.
			using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None);
			return JsonSerializer.Deserialize(stream, LocalJsonValidationContext.Default.LocalJsonValidation) ?? new LocalJsonValidation();
		}
		catch
		{
			return new LocalJsonValidation();
		}
	}

	private static void WriteValidation(LocalJsonValidation validation)
	{
		var path = Path.Combine(Settings.ApplicationLocalApplicationData, ValidationFile);
		var json = JsonSerializer.Serialize(validation, LocalJsonValidationContext.Default.LocalJsonValidation);
		File.WriteAllText(path, json);
	}

	/// <summary>
	/// Return whether it is time to nag the user.
	/// </summary>
	/// <returns></returns>
	public static bool IsNagTime()
	{
		var currentDateTime = DateTime.UtcNow;
		var nagRelief = new TimeSpan(NagReliefDays, 0, 0, 0);
		using (ioLock.EnterScope())
		{
			// memoModifiedOn holds local time from File.GetLastWriteTime, but after a reminder it
			// holds the UTC time set below.
			var modifiedDate = memoModifiedOn;
			if (modifiedDate == DateTime.MinValue)
			{
				// If we haven't initialized our licence yet, do so. This is a common case
				// on first run.
				InitializeLocalLicence();
				modifiedDate = memoModifiedOn;
			}

			// A reminder is due once more than NagReliefDays have passed since the install file
			// was last written. Writing the time back here means the next reminder comes at least
			// seven days later.
			var isNagTime = (modifiedDate + nagRelief < currentDateTime);
			if (isNagTime)
			{
				var path = Path.Combine(Settings.ApplicationLocalApplicationData, InstallFile);
				File.SetLastWriteTimeUtc(path, currentDateTime);
				memoModifiedOn = currentDateTime;
			}

			return isNagTime;
		}
	}

	/// <summary>
	/// Reset our memoisers after a change to the state.  Use in places where we accept
	/// a user license.
	/// </summary>
	public static void Reset() => Reset(string.Empty);

	public static bool ValidateCompoundMessage(string email, string compoundMessage)
	{
		var isValid = false;
		var emailToCheck = Encoding.UTF8.GetBytes(email);
		var split = SplitCompoundMessage(compoundMessage);
		var licenseScheme = split[0];
		var signedMessageHex = split[1];
		// SplitCompoundMessage returns two empty strings on any parse failure or unaccepted
		// scheme, so checking for empty covers all of those cases.
		if ((licenseScheme == string.Empty) || (signedMessageHex == string.Empty))
		{
			return false;
		}
		byte[] signatureBytes;
		try
		{
			// Hex input with odd length or non-hex characters throws FormatException, which is
			// treated here as an invalid licence and not as an error.
			signatureBytes = Convert.FromHexString(signedMessageHex);

		}
		catch (FormatException)
		{
			return false;
		}
		using (var rsa = RSA.Create())
		{
			rsa.ImportFromPem(UserLicensePublicKey.AsSpan());
			// The signature covers the SHA-256 hash of the email's UTF-8 bytes, so the email has
			// to match byte for byte. A change in case or surrounding whitespace fails
			// verification.
			var hashedEmail = SHA256.HashData(emailToCheck);
			isValid = rsa.VerifyHash(hashedEmail, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		}

		return isValid;
	}

	/// <summary>
	/// If we have a valid user license, save it in the local validation file.
	/// </summary>
	/// <param name="email">The plaintext email that created the signedMessageHex</param>
	/// <param name="compoundMessage">The validated license, which we write to disk if valid</param>
	public static void WriteLicense(string email, string compoundMessage)
	{
		var isValid = false;
		using (ioLock.EnterScope())
		{
			// This is called while ioLock is held. It does no I/O, so no other lock is taken while
			// validating.
			isValid = ValidateCompoundMessage(email, compoundMessage);

			var split = SplitCompoundMessage(compoundMessage);
			var scheme = split[0];
			var signature = split[1];
			if ((scheme == string.Empty) || (signature == string.Empty))
			{
				return;
			}

			if (isValid)
			{
				var validation = ReadValidation();
				validation.Email = email;
				validation.CompoundMessage = compoundMessage;
				// Accepting a licence also overwrites any PurchasedOn already recorded with the
				// current time.
				validation.PurchasedOn = DateTimeOffset.UtcNow;
				WriteValidation(validation);
			}
		}

		if (isValid is true)
		{
			// Reset keeps the email but clears the level, so the next read re-initializes and
			// checks the stored licence again.
			Reset(email);
		}
	}

	/// <summary>
	/// Takes the string in the form of {licensing scheme}/{hex_payload}, and returns two
	/// strings, if okay.  If parsing fails, both strings are empty.
	/// </summary>
	private static string[] SplitCompoundMessage(string signedMessageHex)
	{
		ReadOnlySpan<char> span = signedMessageHex.AsSpan();
		var indexOf = span.IndexOf('/');
		// Rejects a missing slash, a slash in the first position and a slash in the last position,
		// so both parts are always non-empty when parsing succeeds. For example "/abc" and "2.x/"
		// both fail.
		if (indexOf <= 0 || indexOf >= span.Length - 1)
		{
			return [string.Empty, string.Empty];
		}

		// A second slash in the payload makes the whole message invalid instead of being kept as
		// part of the signature.
		if (span[(indexOf + 1)..].IndexOf('/') >= 0)
		{
			return [string.Empty, string.Empty];
		}

		var version = span[..indexOf];
		var signature = span[(indexOf + 1)..];
		var licenseScheme = version.ToString();
		// The scheme has to match an entry in AcceptableVersions exactly, with case counted, so
		// "2.X/..." is rejected.
		if (AcceptableVersions.Contains(licenseScheme) is false)
		{
			return [string.Empty, string.Empty];
		}

		return [licenseScheme, signature.ToString()];
	}

	/// <summary>
	/// Read the local install and validation files and determine the user's license level.
	/// </summary>
	public static void InitializeLocalLicence()
	{
		using (ioLock.EnterScope())
		{
			var path = Path.Combine(Settings.ApplicationLocalApplicationData, InstallFile);

			// If the install file doesn't exist yet, initialize it.
			if (!File.Exists(path))
			{
				File.WriteAllText(path, string.Empty);
			}

			// The install file's creation time is used as the install date, and its last write
			// time is used as the reminder clock by IsNagTime.
			memoInstalledOn = File.GetCreationTime(path);
			memoModifiedOn = File.GetLastWriteTime(path);

			var validation = ReadValidation();
			memoTrialStartedOn = validation.TrialStartedOn;
			memoPurchasedOn = validation.PurchasedOn;
			memoEntitledSource = validation.EntitledSource;

			localEmail = string.Empty;

			// Trial is chosen only while the start plus TrialDays is still in the future. For
			// example, a start on the 1st with 14 days is Trial until the 15th at the same local
			// time. With no start recorded the comparison with null is false, so the level is
			// Free.
			localLevel = validation.TrialStartedOn?.LocalDateTime + new TimeSpan(TrialDays, 0, 0, 0) > DateTime.Now
				? UserLicenseLevel.Trial
				: UserLicenseLevel.Free;

			// A valid stored licence overrides Trial or Free. The stored code is checked again on
			// every initialization, so the validation file alone cannot raise the level.
			if ((validation.Email is not null)
				&& (validation.CompoundMessage is not null)
				&& ValidateCompoundMessage(validation.Email, validation.CompoundMessage))
			{
				localLevel = UserLicenseLevel.Standard;
				localEmail = validation.Email;
			}
		}
	}

	private static readonly Lock ioLock = new();

	private static void Reset(string email)
	{
		using (ioLock.EnterScope())
		{
			localEmail = email;
			// Undefined makes the next read of Level, TrialStartedOn, PurchasedOn or
			// IsGrandfathered reload from disk.
			localLevel = UserLicenseLevel.Undefined;
			memoInstalledOn = DateTime.MinValue;
			memoModifiedOn = DateTime.MinValue;
			memoTrialStartedOn = null;
			memoPurchasedOn = null;
			memoEntitledSource = null;
		}
	}
}

public class LocalJsonValidation
{
	public string? Email { get; set; }
	public string? CompoundMessage { get; set; }
	public DateTimeOffset? TrialStartedOn { get; set; }
	public DateTimeOffset? PurchasedOn { get; set; }
	public string? EntitledSource { get; set; }
	public DateTimeOffset? EntitledOn { get; set; }
}

[JsonSerializable(typeof(LocalJsonValidation))]
public partial class LocalJsonValidationContext : JsonSerializerContext;
