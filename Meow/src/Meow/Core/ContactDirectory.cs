/*
 * Keeps an in-memory copy of the contact file, loaded once by the constructor and guarded by one
 * lock. Load falls back to empty data for a null path, an unreadable file or bad JSON. Merge folds
 * a scan in, serializes and writes under the lock, so a later merge's file is never overwritten by
 * an earlier one's. Getters return copies
 * or plain values, and name lookups count a name as usable only when exactly one contact carries
 * it.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Localization;

namespace Meow.Core;

/// <summary>
/// Bundles one scan's results so Merge(ContactScan) can pass them on in a single call.
/// </summary>
public sealed record ContactScan(
	IReadOnlyList<Contact> Contacts,
	IReadOnlySet<string> PassedOver,
	int PassedRows,
	IReadOnlySet<string> Deactivated,
	int DeactivatedRows,
	bool Complete,

	int Unchecked,

	int? Expected);

public sealed class ContactDirectory {
	public static string DefaultPath {
		get {
			return Path.Combine(AppPaths.SupportDir, StringTable.LocalizedString3());
		}
	}

	internal sealed class FileData {
		[JsonPropertyName("complete")]
		public bool Complete { get; set; }

		[JsonPropertyName("contacts")]
		public List<Contact> Contacts { get; set; } = new();

		[JsonPropertyName("deactivated")]
		public List<string>? Deactivated { get; set; }

		[JsonPropertyName("deactivatedRows")]
		public int? DeactivatedRows { get; set; }

		[JsonPropertyName("scannedAt")]
		[JsonConverter(typeof(Iso8601SecondsNullable))]
		public DateTime? ScannedAt { get; set; }
	}

	/// <summary>
	/// Used for both reading and writing: indented output, null fields omitted, and relaxed
	/// escaping so non-ASCII names stay readable.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new() {
		WriteIndented = true,

		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
	};

	private readonly object gate = new();

	private readonly string? path;

	/// <summary>
	/// Set only by the constructor; Merge replaces its fields in place.
	/// </summary>
	private FileData file;

	public ContactDirectory(string? path) {
		this.path = path;
		file = Load(path);
	}

	public ContactDirectory() : this(DefaultPath) {
	}

	private static FileData Load(string? path) {
		if (path == null) {
			return new FileData();
		}

		try {
			var text = File.ReadAllText(path);
			return JsonSerializer.Deserialize<FileData>(text, Json) ?? new FileData();
		} catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is JsonException) {
			return new FileData();
		}
	}

	/// <summary>Every contact, in the order WeChat lists them.</summary>
	public IReadOnlyList<Contact> Contacts {
		get {
			lock (gate) {
				// A copy, so callers can enumerate it while a later Merge replaces the list.
				return file.Contacts.ToList();
			}
		}
	}

	public int Count {
		get {
			lock (gate) {
				return file.Contacts.Count;
			}
		}
	}

	public DateTime? ScannedAt {
		get {
			lock (gate) {
				return file.ScannedAt;
			}
		}
	}

	public IReadOnlySet<string> Deactivated {
		get {
			lock (gate) {
				return (file.Deactivated ?? new List<string>()).ToHashSet();
			}
		}
	}

	public int DeactivatedRows {
		get {
			lock (gate) {
				return file.DeactivatedRows ?? 0;
			}
		}
	}

	public bool Complete {
		get {
			lock (gate) {
				return file.Complete;
			}
		}
	}

	public Contact? Only(string chat) {
		lock (gate) {
			var matching = file.Contacts.Where(c => c.DisplayName == chat);

			// Stops after a second match, enough to tell the name is ambiguous: one match returns
			// that contact, while zero or two or more return null.
			matching = matching.Take(2);

			var list = matching.ToList();
			return list.Count == 1 ? list[0] : null;
		}
	}

	public int CountNamed(string chat) {
		lock (gate) {
			// String == is ordinal and case-sensitive, unlike the sort in Merge.
			return file.Contacts.Count(c => c.DisplayName == chat);
		}
	}

	/// <summary>Folds a scan in — a COMPLETED one replaces what was stored, so the picker can never show a number of rows that were deleted.</summary>
	public void Merge(IEnumerable<Contact> found, IReadOnlySet<string>? passedOver = null, IReadOnlySet<string>? deactivated = null, int deactivatedRows = 0, bool complete = false, DateTime? at = null) {
		passedOver ??= new HashSet<string>();
		deactivated ??= new HashSet<string>();

		lock (gate) {
			Dictionary<string, Contact> byID = new();
			foreach (var c in file.Contacts) {
				// For a repeated stored WeChatId, the first contact wins.
				byID.TryAdd(c.WeChatId, c);
			}

			if (complete) {
				// A complete scan keeps only stored contacts whose display name was passed over.
				// For example, stored A and B with passedOver {B} keeps only B, and found contacts
				// are laid on top.
				byID = byID.Where(p => passedOver.Contains(p.Value.DisplayName)).ToDictionary(p => p.Key, p => p.Value);
			}

			foreach (var c in found) {
				byID[c.WeChatId] = c;
			}

			// Complete scans replace the deactivated names; partial scans add to them.
			var blocked = complete ? deactivated.ToHashSet() : deactivated.Union(file.Deactivated ?? new List<string>()).ToHashSet();

			file.Deactivated = blocked.Count == 0 ? null : blocked.OrderBy(n => n, StringComparer.Ordinal).ToList();
			// Partial scans keep the larger count, so stored 5 and new 3 stays 5.
			var rows = complete ? deactivatedRows : Math.Max(deactivatedRows, file.DeactivatedRows ?? 0);
			// Zero is stored as null so the field is omitted from the file.
			file.DeactivatedRows = rows == 0 ? null : rows;
			var nameOrder = StringComparer.Create(
				CultureInfo.InvariantCulture,
				CompareOptions.IgnoreCase);
			// Sorted case-insensitively by display name under the invariant culture.
			file.Contacts = byID.Values.OrderBy(c => c.DisplayName, nameOrder).ToList();

			file.ScannedAt = at ?? DateTime.UtcNow;
			file.Complete = complete;

			Write(JsonSerializer.Serialize(file, Json));
		}
	}

	public void Merge(ContactScan scan, DateTime? at = null) {
		Merge(scan.Contacts, scan.PassedOver, scan.Deactivated, scan.DeactivatedRows, scan.Complete, at);
	}

	/// <summary>The names that single out one contact.</summary>
	public IReadOnlySet<string> UniqueNames {
		get {
			lock (gate) {
				// Names that differ only in case count as different names here.
				return file.Contacts.GroupBy(c => c.DisplayName).Where(g => g.Count() == 1).Select(g => g.Key).ToHashSet();
			}
		}
	}

	private void Write(string text) {
		// With no path the directory lives only in memory.
		if (path == null) {
			return;
		}

		try {
			Settings.AtomicWrite(path, text);
		} catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) {
		}
	}
}
