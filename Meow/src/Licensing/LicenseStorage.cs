/*
 * Persists licence items as strings in a secret store, each under a name that ItemKey picks from
 * its LicenseItem value. Reads treat a null or empty stored value as absent. LastSeen is kept as
 * whole Unix seconds in invariant culture. GetOrCreateInstallId makes an upper-case GUID on first
 * use and returns the stored one afterwards.
 */
using System;
using System.Globalization;
using Localization;
using Meow.Core;

namespace Licensing;

public sealed class LicenseStorage
{
	private readonly ISecretStore secretStore;

	public LicenseStorage()
	{
	}

	public LicenseStorage(ISecretStore store)
	{
		secretStore = store;
	}

	/// <summary>
	/// The parameterless constructor leaves secretStore null, so every read and write then goes to
	/// Secrets.Store.
	/// </summary>
	private ISecretStore Store => secretStore ?? Secrets.Store;

	public static string ItemKey(LicenseItem item)
	{
		string key;
		switch (item)
		{
		case LicenseItem.Key:
			key = StringTable.LocalizedString178();
			break;
		case LicenseItem.Lease:
			key = StringTable.LocalizedString179();
			break;
		case LicenseItem.Seen:
			key = StringTable.LocalizedString180();
			break;
		case LicenseItem.InstallId:
			key = StringTable.LocalizedString181();
			break;
		default:
			throw new ArgumentOutOfRangeException(StringTable.LocalizedString182());
		}
		return key;
	}

	public string ReadItem(LicenseItem item)
	{
		string value = Store.Read(ItemKey(item));
		if (value == null || value.Length <= 0)
		{
			return null;
		}
		return value;
	}

	public void WriteItem(LicenseItem item, string value)
	{
		Store.Write(ItemKey(item), value);
	}

	public DateTimeOffset? LastSeen
	{
		get
		{
			double seconds;
			// A missing, unparsable, infinite or NaN value yields null instead of throwing.
			if (!double.TryParse(ReadItem(LicenseItem.Seen), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || !double.IsFinite(seconds))
			{
				return default(DateTimeOffset?);
			}
			return LicenseManager.FromUnixSeconds(seconds);
		}
		set
		{
			// Setting null writes null. Fractions of a second are dropped, so a time 12.7 seconds
			// after the epoch is stored as "12".
			WriteItem(LicenseItem.Seen, value.HasValue ? value.GetValueOrDefault().ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) : null);
		}
	}

	public string GetOrCreateInstallId()
	{
		string installId = ReadItem(LicenseItem.InstallId);
		if (installId != null)
		{
			return installId;
		}
		installId = Guid.NewGuid().ToString().ToUpperInvariant();
		WriteItem(LicenseItem.InstallId, installId);
		return installId;
	}
}
