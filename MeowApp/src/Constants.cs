/*
 * Holds app-wide constants with no logic: the two report kinds, icon strings and four ascending
 * text sizes.
 */
using System.Windows;
using System.Windows.Interop;

namespace Meow.App;

/// <summary>
/// Recap is the first member, so it has the value 0 and is the default of an unset ReportKind.
/// </summary>
public enum ReportKind { Recap, Timeline }

/// <summary>
/// Shared Segoe Fluent Icons codepoints. One source, one place to change icons.
/// </summary>
public static class Glyph
{
    /// <summary>
    /// Each value is a one-character string in the Unicode Private Use Area, so it shows as an icon
    /// only in a font that maps it.
    /// </summary>
    public const string Reply = "\uE97A", Incoming = "\uE896", Moon = "\uE708",
        Mail = "\uE715", Send = "\uE724", Power = "\uE7E8", Play = "\uE768",
        Stop = "\uE71A", Warning = "\uE7BA", Info = "\uE946", Lock = "\uE72E",
        Check = "\uE73E", CheckCircle = "\uE930", Circle = "\uEA3A", More = "\uE712",
        Search = "\uE721", Clear = "\uE711", Remove = "\uE738", SendFill = "\uE725",
        Settings = "\uE713", Globe = "\uE774", Eye = "\uE890",
        PlaySolid = "\uF5B0", Volume = "\uE767", Mute = "\uE74F",
        Replay = "\uE72C", Contact = "\uE77B", Inbox = "\uE81C", Clock = "\uE823";
}

/// <summary>
/// UI text sizes. Any single helper text above about this size stops being helper
/// text and starts looking like body copy, so hint-level strings use Note (12).
/// </summary>
public static class TextSize
{
    /// <summary>
    /// Declared as double so they assign directly to double-typed size properties.
    /// </summary>
    public const double Note = 12, Body = 14, Title = 22, Display = 26;
}
