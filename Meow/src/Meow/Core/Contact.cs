/*
 * Holds one decoded chat contact as an immutable record, whose JSON names fix the keys stored in
 * the directory file. DisplayName and WeChatId start from a localized default string, SeenAt from
 * the UTC time of creation, and Tags from an empty list.
 */
using System.Text.Json.Serialization;
using Localization;

namespace Meow.Core;

/// <summary>One chat, decoded into what we need.</summary>
public sealed record Contact {
	[JsonPropertyName("added")]
	public string Added { get; init; }

	[JsonPropertyName("displayName")]
	public string DisplayName { get; init; } = StringTable.LocalizedString0();

	[JsonPropertyName("gender")]
	public Gender? Gender { get; init; }

	[JsonPropertyName("nickname")]
	public string Nickname { get; init; }

	[JsonPropertyName("region")]
	public string Region { get; init; }

	[JsonPropertyName("remark")]
	public string Remark { get; init; }

	[JsonPropertyName("seenAt")]
	[JsonConverter(typeof(Iso8601Seconds))]
	public DateTime SeenAt { get; init; } = DateTime.UtcNow;

	[JsonPropertyName("source")]
	public string Source { get; init; }

	[JsonPropertyName("tags")]
	public List<string> Tags { get; init; } = new();

	/// <summary>
	/// Merge keys contacts by this value, so two contacts sharing it collapse into one entry.
	/// </summary>
	[JsonPropertyName("wechatID")]
	public string WeChatId { get; init; } = StringTable.LocalizedString0();
}
