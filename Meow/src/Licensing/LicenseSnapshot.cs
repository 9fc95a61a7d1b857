/*
 * Captures a session's lease state as an immutable value; IsValidAt re-parses and re-evaluates the
 * lease without updating any last-seen time.
 */
using System;
using System.Collections.Generic;

namespace Licensing;

internal readonly record struct LicenseSnapshot(string LeaseToken, string Fingerprint, DateTimeOffset? LastSeen, DateTimeOffset? NotBefore, IReadOnlyDictionary<string, byte[]> TrustedKeys)
{
	public bool IsValidAt(DateTimeOffset now)
	{
		return LicenseManager.EvaluateLease(LicenseManager.ParseLicense(LeaseToken, TrustedKeys), Fingerprint, now, LastSeen, NotBefore).IsValid;
	}
}
