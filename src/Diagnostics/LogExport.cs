/*
 * Packs the chosen log sources into a zip at a destination path, and provides the path and secret
 * redaction used for export metadata. Save first opens every file-backed source and snapshots its
 * length, its creation time and its first and last 256 bytes. It then streams exactly that many
 * bytes into a zip entry, while record-backed sources are written as plain text lines. After each
 * file copy it reopens the path and compares against the snapshot, so a log that was rotated or
 * truncated mid-export aborts the whole save. The zip is built under a temporary name and moved
 * onto the destination only after every entry succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ModConfigEnhance.Diagnostics;

/// <summary>把所选来源在采集开始时的完整日志打包为 zip；不接管日志写入。
/// 采集期间日志被截断或轮换时放弃导出，请用户重试。</summary>
internal static class LogExport
{
    /// <summary>
    /// Throws IOException when no sources are given. On any failure the destination is left
    /// untouched, because the archive is moved into place only at the end.
    /// </summary>
    internal static void Save(string destination, IReadOnlyList<LogExportSource> sources, JObject? metadata)
    {
        if (sources.Count == 0)
        {
            throw new IOException("没有选择日志来源。");
        }
        // A random eight-hex-digit suffix keeps partial files from colliding, since
        // FileMode.CreateNew below fails on an existing name.
        string partial = destination + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".partial";
        // Each handle captures the file's state at collection start. The copy uses the stored
        // Length rather than reading to the end, so lines written during the export are left out.
        var handles = new List<(LogExportSource Source, FileStream Stream, long Length, DateTime Created, byte[] Head, byte[] Tail)>();
        DateTimeOffset started = DateTimeOffset.Now;
        try
        {
            // All file handles are opened before the zip is created, so an unreadable source fails
            // before any output file exists.
            foreach (var source in sources.Where(s => s.Records == null))
            {
                // ReadWrite and Delete sharing let the logger keep writing to, renaming or
                // deleting the file while it is held open.
                var stream = new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                try
                {
                    long length = stream.Length;
                    // Head and tail are each up to 256 bytes. For a 100-byte file both cover the
                    // whole file; for an empty file both are zero-length and the tail position is
                    // 0.
                    var head = new byte[(int)Math.Min(256L, length)];
                    LogParser.ReadPrefix(stream, head);
                    stream.Position = 0;
                    var tail = new byte[(int)Math.Min(256L, length)];
                    stream.Position = length - tail.Length;
                    LogParser.ReadPrefix(stream, tail);
                    stream.Position = 0;
                    handles.Add((source, stream, length, File.GetCreationTimeUtc(source.Path), head, tail));
                }
                catch { stream.Dispose(); throw; }
            }
            using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var archive = new System.IO.Compression.ZipArchive(output, System.IO.Compression.ZipArchiveMode.Create))
            {
                foreach (var source in sources)
                {
                    // Entry names come from source.Name as given, and each entry stream is
                    // disposed at the end of its iteration.
                    using var entry = archive.CreateEntry(source.Name, System.IO.Compression.CompressionLevel.Optimal).Open();
                    if (source.Records != null)
                    {
                        // Writes UTF-8 without a byte order mark. leaveOpen is true, so disposing
                        // the writer flushes it but leaves closing the entry to the entry's own
                        // using.
                        using var writer = new StreamWriter(entry, new UTF8Encoding(false), 65536, true);
                        foreach (var record in source.Records) writer.WriteLine(LogParser.Plain(record));
                    }
                    else
                    {
                        var handle = handles.Single(h => h.Source == source);
                        var buffer = new byte[65536];
                        long remaining = handle.Length;
                        // Copies exactly the snapshot length in 64 KB chunks. A zero-byte read
                        // before that point means the file shrank, which aborts the export.
                        while (remaining > 0)
                        {
                            int read = handle.Stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                            if (read == 0) throw new IOException("采集期间日志被截断：" + source.Name);
                            entry.Write(buffer, 0, read);
                            remaining -= read;
                        }
                        // 已打开的句柄不随 rename 轮换移动；此处重新打开路径，检查采集期间是否发生轮换。
                        using var current = new FileStream(source.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        // The check rereads a same-sized head, plus the tail at the old end
                        // offset. Any change in length downward, creation time or those bytes
                        // aborts. A file that only grew, with unchanged head and old tail, passes.
                        var head = new byte[handle.Head.Length];
                        int headRead = LogParser.ReadPrefix(current, head);
                        var tail = new byte[handle.Tail.Length];
                        // When the file got shorter, the position is left alone, but the length
                        // test below rejects that case anyway.
                        if (current.Length >= handle.Length) current.Position = handle.Length - tail.Length;
                        int tailRead = LogParser.ReadPrefix(current, tail);
                        if (current.Length < handle.Length || File.GetCreationTimeUtc(source.Path) != handle.Created
                            || headRead != head.Length || !head.SequenceEqual(handle.Head)
                            || tailRead != tail.Length || !tail.SequenceEqual(handle.Tail))
                            throw new IOException("采集期间日志已轮换，请重试：" + source.Name);
                    }
                }
                if (metadata != null)
                {
                    // This adds a collection section to the caller's metadata object, so the
                    // change remains visible after Save returns. bytes is 0 for record sources,
                    // and records is null for file sources.
                    metadata["collection"] = new JObject
                    {
                        ["started"] = started, ["completed"] = DateTimeOffset.Now,
                        ["scope"] = "所选来源采集开始时的完整可用日志；不受搜索筛选影响",
                        ["sources"] = new JArray(sources.Select(s => new JObject
                        {
                            ["file"] = s.Name, ["source"] = RedactPath(s.Path),
                            ["bytes"] = s.Records == null ? handles.Single(h => h.Source == s).Length : 0,
                            ["records"] = s.Records?.Length
                        }))
                    };
                    // Metadata goes into its own entry after all log entries.
                    using var writer = new StreamWriter(archive.CreateEntry("运行信息.json").Open(), new UTF8Encoding(false));
                    writer.Write(metadata.ToString());
                }
            }
            // File.Replace is used when the destination exists and File.Move otherwise, because
            // Move without overwrite throws on an existing file.
            if (File.Exists(destination)) File.Replace(partial, destination, null); else File.Move(partial, destination);
        }
        finally
        {
            // Handles are closed whether or not the save succeeded. A leftover partial file is
            // deleted, and I/O or permission errors from that delete are swallowed so they don't
            // replace the original exception.
            foreach (var h in handles) h.Stream.Dispose();
            try { if (File.Exists(partial)) File.Delete(partial); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Matches a Users or home segment and the name after it. Users must follow the start, a
    /// separator, whitespace, quote, equals sign, bracket, comma or semicolon. home must sit right
    /// after a slash in such a position. The name must be followed by a separator, a quote or the
    /// end.
    /// </summary>
    private static readonly Regex UserSegment = new(@"(?:(?<=^|[\\/\s""'=(\[,;])(?<root>Users)|(?<=(?:^|[\s""'=(\[,;])/)(?<root>home))(?<sep>[\\/]+)(?<name>[^\\/\r\n""'<>|:*?]+)(?=$|[\\/""'])",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Shared profile folders whose names are left as they are.
    /// </summary>
    private static readonly HashSet<string> KeptUserFolders = new(StringComparer.OrdinalIgnoreCase)
        { "Public", "Default", "Default User", "All Users" };

    /// <summary>把用户主目录及 Users/home 下的用户名替换为占位符。</summary>
    internal static string RedactPath(string path)
        => RedactPath(path, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    internal static string RedactPath(string path, string user)
    {
        // Null yields an empty string, and empty is returned unchanged.
        if (string.IsNullOrEmpty(path)) return path ?? "";
        // Trailing separators are removed so the profile pattern ends on a directory boundary; a
        // null or empty profile skips the first pass.
        user = (user ?? "").TrimEnd('\\', '/');
        if (user.Length > 0)
        {
            var escaped = string.Join(@"[\\/]+", user.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Regex.Escape));
            // 按目录边界匹配，分隔符可为 \ 或 /，不区分大小写。
            path = Regex.Replace(path, escaped + @"(?=$|[\\/])", "%USERPROFILE%", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }
        // Names that already start with % are kept, so running the method over redacted text
        // leaves placeholders alone.
        return UserSegment.Replace(path, match => KeptUserFolders.Contains(match.Groups["name"].Value.Trim())
            || match.Groups["name"].Value.StartsWith("%", StringComparison.Ordinal)
            ? match.Value : match.Groups["root"].Value + match.Groups["sep"].Value + "%USERNAME%");
    }

    /// <summary>
    /// Case-insensitive substring test, so names such as userPassword, apikey or api_key all match.
    /// </summary>
    internal static bool Sensitive(string name) => Regex.IsMatch(name,
        "password|passwd|secret|token|api[ _-]?key|authorization|credential|密码|密钥|令牌", RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns a redacted copy and leaves the input unchanged. A property with a sensitive name is
    /// masked whole, other strings go through RedactPath, and array items are scrubbed with an
    /// empty key.
    /// </summary>
    internal static JToken Scrub(JToken token, string key = "")
    {
        if (Sensitive(key)) return new JValue("[已遮盖]");
        if (token is JObject obj)
        {
            // 对象自身或其 target 的 key/section 指向密钥项时，遮盖其值字段。
            bool setting = obj.Properties().Any(p =>
                p.Name is "key" or "section" or "name" && Sensitive(p.Value.ToString())
                || p.Name == "target" && obj["target"] is JObject target && target.Properties()
                    .Any(q => q.Name is "key" or "section" && Sensitive(q.Value.ToString())));
            // Example: {"key":"api_token","value":"abc"} counts as a setting, so value becomes
            // [已遮盖] while key keeps its text; default, previous, current, serializedValue and
            // target are masked the same way.
            var clean = new JObject();
            foreach (var property in obj.Properties())
            {
                clean[property.Name] = setting && property.Name is "value" or "previous" or "current"
                    or "serializedValue" or "target" or "default"
                    ? new JValue("[已遮盖]") : Scrub(property.Value, property.Name);
            }
            return clean;
        }
        if (token is JArray values) return new JArray(values.Select(t => Scrub(t)));
        // Non-string leaves are cloned, so the result shares no tokens with the input.
        return token.Type == JTokenType.String ? new JValue(RedactPath(token.ToString())) : token.DeepClone();
    }
}
