/*
 * Holds one lease token, device fingerprint and last-seen time behind a single lock, and judges
 * them through LicenseManager.ParseLicense and EvaluateLease. ApplyLease replaces all three fields
 * together. Each evaluation may move lastSeen forward, and Snapshot copies the state so validity
 * can be checked later without the lock.
 */
using System;
using System.Collections.Generic;
using Localization;

namespace Licensing;

public sealed class LicenseSession
{
	private readonly DateTimeOffset? notBefore;

	private readonly object sync = new object();

	private readonly IReadOnlyDictionary<string, byte[]> trustedKeys;

	private string leaseToken;

	private string fingerprint = StringTable.LocalizedString0();

	private DateTimeOffset? lastSeen;

	public LicenseSession(DateTimeOffset? notBefore)
		: this(notBefore, LicenseManager.GetTrustedKeys)
	{
	}

	public LicenseSession(DateTimeOffset? notBefore, IReadOnlyDictionary<string, byte[]> trustedKeys)
	{
		this.notBefore = notBefore;
		this.trustedKeys = trustedKeys;
	}

	public void ApplyLease(LicenseManager.License lease, string fingerprint, DateTimeOffset? lastSeen)
	{
		lock (sync)
		{
			// A null lease clears the stored token rather than keeping the previous one.
			leaseToken = lease?.Key;
			this.fingerprint = fingerprint;
			this.lastSeen = lastSeen;
		}
	}

	public LicenseManager.LeaseDecision Evaluate()
	{
		return EvaluateAt(DateTimeOffset.UtcNow);
	}

	public LicenseManager.LeaseDecision EvaluateAt(DateTimeOffset now)
	{
		lock (sync)
		{
			LicenseManager.LeaseDecision decision = LicenseManager.EvaluateLease(LicenseManager.ParseLicense(leaseToken, trustedKeys), fingerprint, now, lastSeen, notBefore);
			LicenseManager.LeaseStatus status = decision.Status;
			// When the status is None or Revoked, lastSeen stays as it was. Otherwise it only ever
			// moves forward, so an earlier now, such as after the clock is set back, never lowers
			// it.
			bool keepSeen = status == LicenseManager.LeaseStatus.None || status == LicenseManager.LeaseStatus.Revoked;
			if (!keepSeen)
			{
				if (now > (lastSeen ?? DateTimeOffset.MinValue))
				{
					lastSeen = now;
				}
			}
			return decision;
		}
	}

	public bool IsValidNow => Evaluate().IsValid;

	internal LicenseSnapshot Snapshot
	{
		get
		{
			lock (sync)
			{
				return new LicenseSnapshot(leaseToken, fingerprint, lastSeen, notBefore, trustedKeys);
			}
		}
	}

	public DateTimeOffset? LastSeen
	{
		get
		{
			lock (sync)
			{
				return lastSeen;
			}
		}
	}
}
