/*
 * Represents one clipboard item, which holds text, PNG bytes or a list of local file paths. Each
 * item's Id is a SHA-256 hex digest of its content, so the same content always gets the same Id;
 * this lets a history find duplicates. Size, CanImport and IsValid set the byte and count limits
 * that an item must meet before it is accepted or loaded. Matches, IsLink and MatchesFilter
 * support searching and filtering by the filter names that AppSettings.ClipboardFilter uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace Notchbox.Core;

[DataContract]
public sealed class ClipEntry
{
    public const int MaximumTextBytes = 512 * 1024, MaximumImageBytes = 12 * 1024 * 1024, MaximumFileCount = 100;
    [DataMember] public string Id { get; set; } = "";
    [DataMember] public ClipKind Kind { get; set; }
    [DataMember] public string Text { get; set; } = "";
    [DataMember] public byte[]? Png { get; set; }
    [DataMember] public string[] Files { get; set; } = [];
    [DataMember] public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    [DataMember] public bool Pinned { get; set; }
    [DataMember(EmitDefaultValue = false)] public string SourceApp { get; set; } = "";

    /// <summary>
    /// Counts the UTF-8 bytes of the text and of every file path, plus the raw PNG length. For
    /// files, this is the size of the path strings, not of the files on disk.
    /// </summary>
    public long Size =>
        Encoding.UTF8.GetByteCount(Text) +
        Files.Sum(static f => (long)Encoding.UTF8.GetByteCount(f)) +
        (Png?.Length ?? 0);

    /// <summary>
    /// With no files, an image needs PNG bytes no larger than 12 MiB, and text must be non-blank
    /// and within 512 KiB. A file list may hold up to 100 paths, with the paths themselves within
    /// 512 KiB. The Png! is reached only after IsValid has passed, which for an image with no files
    /// requires PNG bytes.
    /// </summary>
    public bool CanImport => IsValid && (Files.Length == 0
        ? (Kind == ClipKind.Image ? Png!.Length <= MaximumImageBytes : !string.IsNullOrWhiteSpace(Text) && Size <= MaximumTextBytes)
        : Files.Length <= MaximumFileCount && Size <= MaximumTextBytes);
    public string Title => Files.Length == 0 ? Kind == ClipKind.Image ? "Изображение" : Text : Path.GetFileName(Files[0]);
    public static ClipEntry FromText(string value) => Make(new() { Text = value });
    public static ClipEntry FromImage(byte[] png) => Make(new() { Kind = ClipKind.Image, Png = png });
    public static ClipEntry FromFiles(IEnumerable<string> paths)
    {
        // Keeps only rooted, well-formed paths and removes duplicates regardless of case. It
        // throws when none are left. The entry is an Image only if every remaining path looks like
        // an image file.
        var files = paths.Where(IsLocalPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return files.Length == 0 ? throw new ArgumentException("Нет локальных файлов.") :
            Make(new() { Files = files, Kind = files.All(IsImagePath) ? ClipKind.Image : ClipKind.Files });
    }

    /// <summary>
    /// A directory whose name ends in an image extension, such as "shots.png", is not counted as an
    /// image. This check reads the file system.
    /// </summary>
    public static bool IsImagePath(string path) =>
        (new[] { ".png", ".jpg", ".jpeg", ".jpe", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic", ".heif", ".avif", ".ico", ".icns" })
            .Contains(Path.GetExtension(path).ToLowerInvariant()) && !Directory.Exists(path);

    /// <summary>
    /// An image from the clipboard is hashed from its PNG bytes alone. Other entries hash the kind
    /// number, the text and the files, joined by NUL characters, so the parts cannot run together.
    /// The 32-byte hash becomes 64 lowercase hex characters.
    /// </summary>
    static ClipEntry Make(ClipEntry entry)
    {
        using var sha = SHA256.Create();
        var content = entry.Png ?? Encoding.UTF8.GetBytes(((int)entry.Kind) + "\0" + entry.Text + "\0" + string.Join("\0", entry.Files));
        entry.Id = BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
        return entry;
    }

    /// <summary>
    /// Rebuilds a file entry through FromFiles, so its Kind and Id are worked out again from the
    /// paths and the current file system. Only CreatedUtc, Pinned and SourceApp are carried over.
    /// </summary>
    public ClipEntry ReclassifyFiles()
    {
        if (Files.Length == 0) return this;
        var repaired = FromFiles(Files);
        repaired.CreatedUtc = CreatedUtc; repaired.Pinned = Pinned; repaired.SourceApp = SourceApp;
        return repaired;
    }

    public bool Matches(string query) =>
        (Text + " " + string.Join(" ", Files) + " " + SourceApp + (Kind == ClipKind.Image ? " изображение картинка image" : ""))
        .IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;

    public bool IsLink => Kind == ClipKind.Text && !Text.Trim().Any(char.IsWhiteSpace) &&
        Uri.TryCreate(Text.Trim(), UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host) &&
        uri.Scheme is "https" or "http";

    /// <summary>
    /// Text excludes links, so each text entry falls under either "text" or "links". Any unknown
    /// filter name matches nothing.
    /// </summary>
    public bool MatchesFilter(string filter) => filter switch
    {
        "all" => true,
        "text" => Kind == ClipKind.Text && !IsLink,
        "images" => Kind == ClipKind.Image,
        "files" => Kind == ClipKind.Files,
        "links" => IsLink,
        "pinned" => Pinned,
        _ => false
    };

    /// <summary>
    /// The Id must be exactly 64 hex characters, which is the length Make produces. Text and Files
    /// must not be null, so data loaded from storage can be checked before any other member reads
    /// them.
    /// </summary>
    public bool IsValid => Id is { Length: 64 } && Id.All(Uri.IsHexDigit) && Text is not null && Files is not null &&
        Files.All(IsLocalPath) && Enum.IsDefined(typeof(ClipKind), Kind) &&
        (Kind == ClipKind.Text ? Text.Length > 0 : Kind == ClipKind.Files ? Files.Length > 0 : Files.Length > 0 || Png?.Length > 0);
    /// <summary>
    /// The call is guarded because Path.IsPathRooted can throw ArgumentException for some malformed
    /// paths. Such a path is treated as not local.
    /// </summary>
    static bool IsLocalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(['\0', '"', '<', '>', '|']) >= 0) return false;
        try { return Path.IsPathRooted(path); } catch (ArgumentException) { return false; }
    }
}

/// <summary>
/// Text comes first, so FromText leaves Kind at its default.
/// </summary>
public enum ClipKind { Text, Image, Files }
