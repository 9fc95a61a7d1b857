/*
 * Keeps the app's licence state in step with a licence server. The public constructor reads an
 * install id from the registry and the stored key and server, loads them into Tracker, starts a
 * 30-minute timer and queues a first check on the dispatcher. Timer ticks and that startup check
 * both run CheckAsync, which contacts the server only when the guards allow; ContactAsync then
 * chooses renewal or activation. Server answers change the stored key through Accept or Revoke,
 * and State is re-read from Tracker after each such change. The public operations record IsActive
 * first and finish in NotifyChanged, which raises ActiveChanged only when IsActive flipped but
 * always raises Changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

using Microsoft.Win32;

using Meow.App;
using Meow.Core;
using Meow.rr;
using Licensing;

namespace A;

/// <summary>
/// The client side of licensing, as the app sees it: the stored key and server,
/// the checks at launch, on the timer and on demand, and the status shown to the user.
/// </summary>
[System.Reflection.Obfuscation(Exclude = false, ApplyToMembers = true)]
public sealed class LicenseClient
{
	private readonly LicenseStorage _store;

	private readonly Licensing.LicenseClient _server;

	private readonly DispatcherTimer _timer;

	/// <summary>
	/// Set only by Revoke and cleared by ApplyKey, Accept, RefreshAsync and ReleaseAsync; while
	/// true, CheckAsync never contacts the server.
	/// </summary>
	private bool _revoked;

	/// <summary>
	/// Stamped just before each activation or renewal request is sent, passed to the schedule test
	/// in CheckAsync, and cleared by RefreshAsync.
	/// </summary>
	private DateTimeOffset? _lastAttempt;

	/// <summary>
	/// Assigned only by the snapshot constructor; when present it decides IsActive and Summary
	/// outright, so a snapshot's status never follows State.
	/// </summary>
	private readonly (bool Active, string Summary)? _fixedStatus;

	/// <summary>
	/// When non-null, and no fixed status exists, IsActive reports false and Summary returns this
	/// text.
	/// </summary>
	private string? _statusOverride;

	public LicenseSession Tracker { get; }

	public string DeviceId { get; }

	public LicenseManager.LeaseDecision State { get; private set; }

	public string? ServerUrl { get; private set; }

	public Licensing.LicenseClient.LicenseInfo? LicenseDetails { get; private set; }

	public string? Error { get; private set; }

	public string? Notice { get; private set; }

	/// <summary>
	/// True while a server request runs, and CheckAsync starts no second request while it is set.
	/// </summary>
	public bool InFlight { get; private set; }

	public event Action<bool, string>? ActiveChanged;

	public event Action? Changed;

	public LicenseClient()
		: this(new LicenseStorage(), new Licensing.LicenseClient(Servers, null))
	{
	}

	public LicenseClient(LicenseStorage store, Licensing.LicenseClient server)
	{
		Tracker = new LicenseSession(LicenseManager.ParseTimestamp(BuildInfo.Date));
		_timer = new DispatcherTimer
		{
			Interval = TimeSpan.FromMinutes(30.0)
		};
		_store = store;
		_server = server;
		DeviceId = LicenseManager.ComputeDeviceHash(ReadInstallId(), store);
		LicenseDetails = Licensing.LicenseClient.LicenseInfo.FromJson(AppState.LicenseInfo);
		ServerUrl = store.ReadItem(LicenseItem.Key);
		Tracker.ApplyLease(LicenseManager.ParseLicense(store.ReadItem(LicenseItem.Lease), (IReadOnlyDictionary<string, byte[]>?)null), DeviceId, store.LastSeen);
		State = Tracker.Evaluate();
		_timer.Tick += OnTimerTick;
		_timer.Start();
		// Queued with BeginInvoke rather than awaited, so the first check runs on the dispatcher
		// after the constructor has returned.
		_timer.Dispatcher.BeginInvoke(new Func<Task>(StartupCheck), Array.Empty<object>());
	}

	/// <summary>
	/// Uses an in-memory store and a server client with no addresses; the timer is created but not
	/// started and has no Tick handler, so no checks ever run.
	/// </summary>
	private LicenseClient(string device, string? server, Licensing.LicenseClient.LicenseInfo? information, bool active, string summary, string? error, string? notice)
	{
		Tracker = new LicenseSession(LicenseManager.ParseTimestamp(BuildInfo.Date));
		_timer = new DispatcherTimer
		{
			Interval = TimeSpan.FromMinutes(30.0)
		};
		_store = new LicenseStorage(new InMemorySecretStore());
		_server = new Licensing.LicenseClient(Array.Empty<Uri>(), null);
		DeviceId = device;
		ServerUrl = server;
		LicenseDetails = information;
		Error = error;
		Notice = notice;
		_fixedStatus = (active, summary);
		State = Tracker.Evaluate();
	}

	internal static LicenseClient CreateSnapshot(string device, string? server, Licensing.LicenseClient.LicenseInfo? information, bool active, string summary, string? error = null, string? notice = null)
	{
		return new LicenseClient(device, server, information, active, summary, error, notice);
	}

	public void SetStatusOverride(string? value)
	{
		// Changed fires only when the value differs, so setting the same text twice raises
		// nothing.
		if (!(_statusOverride == value))
		{
			_statusOverride = value;
			Changed?.Invoke();
		}
	}

	public bool IsActive
	{
		get
		{
			if (_fixedStatus.HasValue)
			{
				return _fixedStatus.GetValueOrDefault().Active;
			}
			if (_statusOverride != null)
			{
				return false;
			}
			return State.IsValid;
		}
	}

	public string Summary
	{
		get
		{
			if (_fixedStatus.HasValue)
			{
				return _fixedStatus.GetValueOrDefault().Summary;
			}
			string? text = _statusOverride;
			if (text != null)
			{
				return text;
			}
			LicenseManager.License? current = State.Lease;
			switch (State.Status)
			{
			case LicenseManager.LeaseStatus.None:
				// A stored Error replaces the generic text only when a server is configured.
				if (ServerUrl != null)
				{
					return Error ?? Language.Translate(aec.ec(), aec.eD());
				}
				return Language.Translate(aec.ed(), aec.eE());
			case LicenseManager.LeaseStatus.Valid:
			{
				DateTimeOffset? until = current.ExpiresAt;
				if (until.HasValue)
				{
					return Language.Translate(LicenseManager.GetEditionLabel(current.Edition) + aec.eg() + FormatDate(until.GetValueOrDefault()), LicenseManager.GetEditionLabel(current.Edition) + aec.eH() + FormatDate(until.GetValueOrDefault()));
				}
				DateTimeOffset? grace = current.LastSeenAt;
				if (grace.HasValue)
				{
					return Language.Translate(aec.ef() + FormatDate(grace.GetValueOrDefault()), aec.eG() + FormatDate(grace.GetValueOrDefault()));
				}
				return Language.Translate(aec.ee(), aec.eF());
			}
			case LicenseManager.LeaseStatus.Expired:
				// A date is always printed here, because ExpiresAt (or LastSeenAt) falls back to
				// ValidUntil when it is null.
				return Language.Translate(aec.eh() + FormatDate(current.ExpiresAt ?? current.ValidUntil) + aec.eI(), aec.ei() + FormatDate(current.ExpiresAt ?? current.ValidUntil) + aec.eJ());
			case LicenseManager.LeaseStatus.NotEntitled:
				return Language.Translate(aec.ej(), aec.eK());
			case LicenseManager.LeaseStatus.ClockSkew:
				return Language.Translate(aec.ek() + FormatDate(current.LastSeenAt ?? current.ValidUntil) + aec.Dv(), aec.eL() + FormatDate(current.LastSeenAt ?? current.ValidUntil) + aec.el());
			case LicenseManager.LeaseStatus.Revoked:
				return Language.Translate(aec.eM(), aec.em());
			default:
				return Language.Translate(aec.eN(), aec.en());
			}
		}
	}

	/// <summary>
	/// The scheduled check: refreshes the state, records the last contact, and
	/// contacts the server when one is set, nothing is running, the licence has not
	/// been revoked and the schedule says a check is due.
	/// </summary>
	public async Task CheckAsync()
	{
		// Captured before State is refreshed, so NotifyChanged compares against the old value.
		bool wasActive = IsActive;
		State = Tracker.Evaluate();
		DateTimeOffset? contact = Tracker.LastSeen;
		if (contact.HasValue)
		{
			_store.LastSeen = contact;
		}
		string? server = ServerUrl;
		if (server != null && !_revoked && !InFlight && LicenseManager.ShouldRefresh(State, DateTimeOffset.UtcNow, _lastAttempt))
		{
			await ContactAsync(server);
		}
		// Runs even when no contact was made, so Changed fires on every tick.
		NotifyChanged(wasActive);
	}

	/// <summary>
	/// Activates against the server the user entered; returns the error to show, or null.
	/// </summary>
	public async Task<string?> ConnectAsync(string raw)
	{
		bool was = IsActive;
		string? error = await ActivateAsync(raw);
		NotifyChanged(was);
		return error;
	}

	/// <summary>
	/// Checks now, regardless of the schedule and of an earlier revocation.
	/// </summary>
	public async Task RefreshAsync()
	{
		string? server = ServerUrl;
		if (server != null)
		{
			// Clearing the revocation flag lets later scheduled checks contact the server again
			// after this manual check.
			_revoked = false;
			_lastAttempt = null;
			bool was = IsActive;
			await ContactAsync(server);
			NotifyChanged(was);
		}
	}

	/// <summary>
	/// Applies a key entered by hand; returns the error to show, or null.
	/// </summary>
	public string? ApplyKey(string key, string server)
	{
		// Strips whitespace anywhere in the key, so "AB CD\nEF" becomes "ABCDEF" and parses like a
		// key typed on one line.
		string input = new string(key.Where((char ch) => !char.IsWhiteSpace(ch)).ToArray());
		LicenseManager.License? parsed = LicenseManager.ParseLicense(input, (IReadOnlyDictionary<string, byte[]>?)null);
		if (parsed == null)
		{
			return Language.Translate(aec.eO(), aec.eo());
		}
		// A key whose device value differs from this DeviceId is rejected before anything is
		// stored.
		if (parsed.DeviceId != DeviceId)
		{
			return Language.Translate(aec.eP(), aec.ep());
		}
		bool before = IsActive;
		string? normalized = LicenseManager.NormalizeLicenseKey(server);
		// An unusable server string keeps the previously saved server; the key is still stored and
		// applied.
		if (normalized != null)
		{
			_store.WriteItem(LicenseItem.Key, normalized);
			ServerUrl = normalized;
		}
		_store.WriteItem(LicenseItem.Lease, input);
		_revoked = false;
		Error = null;
		Notice = Language.Translate(aec.eQ(), aec.eq());
		Tracker.ApplyLease(parsed, DeviceId, Tracker.LastSeen);
		State = Tracker.Evaluate();
		NotifyChanged(before);
		return null;
	}

	/// <summary>
	/// Releases the seat at the server, then forgets the saved server and key.
	/// </summary>
	public async Task ReleaseAsync()
	{
		string? stored = ServerUrl;
		if (stored == null)
		{
			return;
		}
		InFlight = true;
		Changed?.Invoke();
		try
		{
			// Any failure of the release call is swallowed, so the local key and server are
			// forgotten even when the server cannot be reached.
			await _server.ReleaseAsync(stored, DeviceId, CancellationToken.None);
		}
		catch
		{
		}
		InFlight = false;
		_store.WriteItem(LicenseItem.Key, null);
		_store.WriteItem(LicenseItem.Lease, null);
		ServerUrl = null;
		LicenseDetails = null;
		Error = null;
		Notice = null;
		_revoked = false;
		AppState.LicenseInfo = null;
		// Read after the details are cleared but before Tracker drops the key, so the comparison
		// uses the state from before the release.
		bool flag = IsActive;
		Tracker.ApplyLease(null, DeviceId, Tracker.LastSeen);
		State = Tracker.Evaluate();
		NotifyChanged(flag);
	}

	private async Task ContactAsync(string server)
	{
		// IsInvalidLease(State) chooses between renewal (false) and activation (true); renewal writes Error
		// itself, while activation returns its error for this method to store.
		if (!LicenseManager.IsInvalidLease(State))
		{
			await RenewAsync(server);
			return;
		}
		string? error = await ActivateAsync(server);
		if (error != null)
		{
			Error = error;
		}
	}

	private async Task<string?> ActivateAsync(string raw)
	{
		// A raw value that NormalizeLicenseKey cannot normalize returns a localized error at once, without
		// touching InFlight or the network.
		string? server = LicenseManager.NormalizeLicenseKey(raw);
		if (server == null)
		{
			return Language.Translate(aec.op(), aec.oQ());
		}
		InFlight = true;
		_lastAttempt = DateTimeOffset.UtcNow;
		Changed?.Invoke();
		try
		{
			Licensing.LicenseClient.ActivationResult response = await _server.ActivateAsync(server, DeviceId, MachineName, AppVersion, CancellationToken.None);
			// The server is saved as soon as any response arrives, even when Accept then rejects
			// the returned key.
			_store.WriteItem(LicenseItem.Key, server);
			ServerUrl = server;
			bool accepted = Accept(response);
			LogManager.Write(aec.dF(), accepted ? aec.oR() + Summary : aec.oq(), null);
			return accepted ? null : Language.Translate(aec.@or(), aec.oS());
		}
		catch (LicenseServerException ex)
		{
			LogManager.Write(aec.dF(), aec.os() + ex.Kind + aec.a() + ex.Reason, null);
			// Revokes only when the failing server is the one already saved, so a revocation from
			// a newly typed server leaves the current licence alone.
			if (ex.Revokes && server == ServerUrl)
			{
				Revoke(ex);
			}
			// Errors are returned rather than stored: ContactAsync copies them into Error, and
			// ConnectAsync hands them to its caller.
			return ex.Message;
		}
		catch (Exception ex2)
		{
			LogManager.Write(aec.dF(), aec.os() + ex2, null);
			return ex2.Message;
		}
		finally
		{
			InFlight = false;
		}
	}

	private async Task RenewAsync(string server)
	{
		InFlight = true;
		_lastAttempt = DateTimeOffset.UtcNow;
		Changed?.Invoke();
		try
		{
			Licensing.LicenseClient.ActivationResult response = await _server.RenewAsync(server, DeviceId, AppVersion, CancellationToken.None);
			if (!Accept(response))
			{
				Error = Language.Translate(aec.@or(), aec.oS());
			}
			LogManager.Write(aec.dF(), aec.oT() + Summary, null);
		}
		catch (LicenseServerException ex)
		{
			LogManager.Write(aec.dF(), aec.ot() + ex.Kind + aec.a() + ex.Reason, null);
			if (ex.Revokes)
			{
				Revoke(ex);
			}
			else if (ex.Kind == LicenseFailure.Unreachable)
			{
				Error = ex.Message;
			}
			else
			{
				LicenseManager.License? current = State.Lease;
				// Other failures are shown only when ValidUntil is under 7 days away; with it three days
				// ahead the message is shown, with ten days ahead Error keeps its earlier value.
				if (current != null && current.ValidUntil - DateTimeOffset.UtcNow < TimeSpan.FromDays(7.0))
				{
					Error = ex.Message;
				}
			}
		}
		catch (Exception ex2)
		{
			LogManager.Write(aec.dF(), aec.ot() + ex2, null);
			Error = ex2.Message;
		}
		finally
		{
			InFlight = false;
		}
	}

	private bool Accept(Licensing.LicenseClient.ActivationResult response)
	{
		// The returned key is parsed first, and if it does not parse, neither the store nor
		// Tracker changes.
		LicenseManager.License? key = LicenseManager.ParseLicense(response.Lease, (IReadOnlyDictionary<string, byte[]>?)null);
		if (key == null)
		{
			return false;
		}
		_store.WriteItem(LicenseItem.Lease, response.Lease);
		Licensing.LicenseClient.LicenseInfo? details = response.License;
		if (details != null)
		{
			LicenseDetails = details;
			// Also written to AppState.LicenseInfo, which the public constructor reads back into
			// LicenseDetails.
			AppState.LicenseInfo = details.ToJson();
		}
		Error = null;
		string? message = response.Token;
		// Without a server message, any earlier Notice is cleared.
		Notice = (message != null) ? Language.Translate(aec.eR() + message + aec.er(), aec.eS() + message + aec.es()) : null;
		_revoked = false;
		Tracker.ApplyLease(key, DeviceId, Tracker.LastSeen);
		State = Tracker.Evaluate();
		return true;
	}

	private void Revoke(LicenseServerException exception)
	{
		// Only the key is dropped; ServerUrl stays, so RefreshAsync can still contact the same
		// server.
		_store.WriteItem(LicenseItem.Lease, null);
		_revoked = true;
		Error = exception.Message;
		Tracker.ApplyLease(null, DeviceId, Tracker.LastSeen);
		State = Tracker.Evaluate();
	}

	private void NotifyChanged(bool wasActive)
	{
		if (IsActive != wasActive)
		{
			ActiveChanged?.Invoke(IsActive, Summary);
		}
		Changed?.Invoke();
	}

	public static string AppVersion => Meow.App.Contact.AppVersion;

	public static string MachineName => Environment.MachineName;

	public static IReadOnlyList<Uri> Servers => Licensing.LicenseClient.ParseEndpoints(AppState.LicenseServers ?? BuildInfo.LicenseServers);

	public static string FormatDate(DateTimeOffset date)
	{
		// Dates are shown in local time with the current culture, and English uses a different
		// pattern from the other languages.
		if (Language.Current != AppLanguage.English)
		{
			return date.ToLocalTime().ToString(aec.eT(), Language.Culture);
		}
		return date.ToLocalTime().ToString(aec.et(), Language.Culture);
	}

	private static string? ReadInstallId()
	{
		// Opens the 64-bit registry view explicitly, whatever the process bitness.
		try
		{
			using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			using RegistryKey? key = root.OpenSubKey(aec.eU());
			return key?.GetValue(aec.eu()) as string;
		}
		catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is IOException)
		{
			return null;
		}
	}

	private void OnTimerTick(object? sender, EventArgs e)
	{
		// The returned task is discarded, so exceptions from a timer-driven check are not observed
		// here.
		CheckAsync();
	}

	private Task StartupCheck()
	{
		return CheckAsync();
	}
}
