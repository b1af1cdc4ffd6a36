using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Diagnostics;

namespace Boost.App.Core.Services;

/// <summary>
/// Reconciles the shared server's <c>AppSettings.json</c> with Boost's embedded
/// <c>Boost.AppSettings.template.json</c>.
/// <para>
/// Adds missing keys, overwrites differing values, and respects a denylist
/// (<c>BoostConfig</c>, <c>Stocktake</c>, <c>UpdateSettings</c>) whose existing values are
/// never overwritten — only missing keys are added there. A backup of the pre-merge file is
/// taken before an atomic write; if either step fails, the next launch retries the merge.
/// </para>
/// </summary>
public sealed class AppSettingsTemplateMerger
{
    private const string TemplateResourceName = "Boost.AppSettings.template.json";
    private const string SettingsFileName = "AppSettings.json";
    private const string BackupsDirName = "Backups";
    /// <summary>
    /// The sleep only runs between attempts. With 3 attempts and 200 ms, at most 400 ms is spent
    /// waiting before giving up.
    /// </summary>
    private const int MaxWriteRetries = 3;
    private const int WriteRetryDelayMs = 200;

    // Top-level config namespaces that IT / admins own. Backed by HashSet for O(1) lookups
    // and StringComparer.Ordinal — keys are case-sensitive, no culture-specific rules.
    private static readonly IReadOnlySet<string> DenylistRoots = new HashSet<string>(StringComparer.Ordinal)
    {
        "BoostConfig",
        "Stocktake",
        "UpdateSettings",
    };

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Per-call accumulator passed through the recursive merge walker. Avoids the
    /// tuple-allocation-per-level overhead an immutable-record version would impose, and lets
    /// reviewers reason about a single mutable instance rather than a chain of merges.
    /// </summary>
    private sealed class MergeStats
    {
        public int KeysAdded;
        public int KeysOverwritten;
        public int TypeConflicts;
    }

    /// <summary>
    /// Recursive merge walker. For every template key:
    /// <list type="number">
    ///   <item>Key missing from shared → insert a DeepClone of the template node.</item>
    ///   <item>Key present, both nodes are <see cref="JsonObject"/> → descend.</item>
    ///   <item>Key present, denylisted → skip (user wins).</item>
    ///   <item>Key present, not denylisted, IsKindMismatch → force the template value,
    ///         count as both TypeConflict and KeysOverwritten.</item>
    ///   <item>Key present, not denylisted, kinds match, but serialized JSON text differs →
    ///         force the template value and count as KeysOverwritten. Catches the
    ///         same-kind case (e.g. <c>"Port": 10 → 24</c>) and also picks up absolute
    ///         path redirects in non-denylisted namespaces.</item>
    /// </list>
    /// </summary>
    private static void Merge(JsonObject template, JsonObject shared, bool denylisted, MergeStats stats)
    {
        foreach (var kvp in template)
        {
            var key = kvp.Key;
            JsonNode? templateNode = kvp.Value;

            if (!shared.ContainsKey(key))
            {
                // DeepClone is needed because a JsonNode can belong to only one parent, and the
                // template node is still attached to the template. A null template value is added
                // as a literal JSON null and still counts as added.
                shared[key] = templateNode?.DeepClone();
                stats.KeysAdded++;
                continue;
            }

            JsonNode? sharedNode = shared[key];

            // When only one side is an object, this branch is skipped. The pair then reaches the
            // kind check and is overwritten, unless the key is denylisted.
            if (templateNode is JsonObject templateObj && sharedNode is JsonObject sharedObj)
            {
                // Recurse into nested objects regardless of denylist — descending into a
                // denylisted root is how Merge collects sibling missing keys at the next level;
                // the denylist check happens at the leaf comparison, not here.
                Merge(templateObj, sharedObj, denylisted, stats);
                continue;
            }

            if (denylisted) continue;

            // Type-mismatch forcing. Template wins when the kinds disagree (e.g.
            // template says array, shared has a leftover string).
            if (IsKindMismatch(templateNode, sharedNode))
            {
                shared[key] = templateNode?.DeepClone();
                stats.TypeConflicts++;
                stats.KeysOverwritten++;
                continue;
            }

            // Serialized-text comparison. Catches same-kind overwrite (e.g. "Port": 10 → 24).
            // ToJsonString on a JsonValue produces canonical JSON text — "10" vs 10 are
            // intentionally distinguishable.
            if (!JsonNodeEquals(templateNode, sharedNode))
            {
                shared[key] = templateNode?.DeepClone();
                stats.KeysOverwritten++;
            }
        }
    }

    /// <summary>Kind-comparing predicate. Returns true when the two nodes are different JSON
    /// kinds — including literal <c>null</c> versus non-null.</summary>
    private static bool IsKindMismatch(JsonNode? a, JsonNode? b)
    {
        if (a is null && b is null) return false;
        // A literal JSON null on one side and any node on the other counts as a type conflict, not
        // as a same-kind change.
        if (a is null || b is null) return true;
        return KindOf(a) != KindOf(b);
    }

    /// <summary>Kind name used by IsKindMismatch and DescribeKind.
    /// "null" is handled by the callers; the "unknown" branch covers JsonNode
    /// subclasses we don't model explicitly.</summary>
    private static string KindOf(JsonNode node)
    {
        if (node is JsonObject) return "object";
        if (node is JsonArray) return "array";
        if (node is JsonValue) return "value";
        // Every JsonNode the parser produces is an object, an array or a value, so only other
        // subclasses reach this branch.
        return "unknown";   // JsonNode subclasses we don't model explicitly
    }

    /// <summary>Maps a JsonNode to a JSON-kind name, "null" for a null node.</summary>
    private static string DescribeKind(JsonNode? node)
        => node is null ? "null" : KindOf(node);

    /// <summary>Serialized-text comparison of two nodes using default serializer options.
    /// Both-null returns true; one-null returns false.</summary>
    private static bool JsonNodeEquals(JsonNode? a, JsonNode? b)
    {
        if (a is null && b is null) return true;
        if (a is null || b is null) return false;
        // Arrays are compared as whole text, so element order matters. Key order inside objects
        // nested in arrays matters too: [{"a":1,"b":2}] does not equal [{"b":2,"a":1}].
        return a.ToJsonString() == b.ToJsonString();
    }

    /// <summary>
    /// Picks the directory for the backup, preferring a <c>Backups\</c> subdirectory inside the
    /// shared tree but falling back to the shared parent itself if <c>Backups\</c> cannot be
    /// created (read-only shared, locked-down ACL). The filename is collision-suffixed up to
    /// 100 attempts; further collisions surface as an honest <see cref="IOException"/> naming
    /// the directory — caught by the caller in <see cref="MergeIfNeeded"/>.
    /// </summary>
    private static string CreateBackup(string sharedFilePath)
    {
        var sharedDir = Path.GetDirectoryName(sharedFilePath)
                       ?? throw new InvalidOperationException("Cannot resolve shared directory.");

        string backupDir;
        try
        {
            backupDir = Path.Combine(sharedDir, BackupsDirName);
            Directory.CreateDirectory(backupDir);
        }
        catch (Exception)
        {
            backupDir = sharedDir;
        }

        // The stamp has one-second resolution and uses local time. Two merges in the same second
        // collide and fall into the suffix loop, which produces names like
        // AppSettings.{ts}-1.json.
        var ts = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // The name differs by location, so backups in the parent directory stand out next to
        // AppSettings.json. Inside Backups\ a name like AppSettings.{ts}.json is enough.
        var filename = backupDir == sharedDir
            ? $"AppSettings.backup-{ts}.json"
            : $"AppSettings.{ts}.json";
        var backupPath = Path.Combine(backupDir, filename);

        var counter = 0;
        while (File.Exists(backupPath))
        {
            counter++;
            if (counter > 100)   // honest IOException over silent overwrite
                throw new IOException($"Unable to choose a backup filename in '{backupDir}' after 100 attempts. Directory may be read-only or full.");
            var suffix = backupDir == sharedDir
                ? $"AppSettings.backup-{ts}-{counter}.json"
                : $"AppSettings.{ts}-{counter}.json";
            backupPath = Path.Combine(backupDir, suffix);
        }

        // File.Copy without overwrite throws if the file appeared after the existence check. That
        // failure reaches the caller's catch, so no write follows.
        File.Copy(sharedFilePath, backupPath);
        return backupPath;
    }

    /// <summary>
    /// Writes the merged JSON via temp-file + atomic rename with up to
    /// <see cref="MaxWriteRetries"/> attempts. An attempt may fail when the shared file is
    /// briefly locked by another reader; retrying catches the brief lock window without
    /// surfacing a transient failure as a hard startup error. After all retries fail, the temp
    /// file is cleaned up (best-effort) and <c>false</c> is returned so the caller can treat
    /// this as a non-fatal merge failure.
    /// </summary>
    private static bool WriteAtomic(string sharedFilePath, JsonObject merged)
    {
        // The trailing newline leaves the file ending in a line break after the indented JSON.
        var json = merged.ToJsonString(WriteOptions) + Environment.NewLine;
        // The temp file sits next to the target, so the move is a rename in the same directory.
        // The process id keeps two processes on the same machine from writing the same temp file.
        var tempPath = sharedFilePath + $".tmp-{Environment.ProcessId}";

        for (var attempt = 1; attempt <= MaxWriteRetries; attempt++)
        {
            try
            {
                // FileShare.None keeps others from opening the temp file until it is closed. The
                // using blocks must end before the move, because the file cannot be renamed while
                // the handle is open.
                using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(fs))
                    writer.Write(json);
                // With overwrite set, the existing file is replaced in one step. Readers see
                // either the old content or the new, never a partly written file.
                File.Move(tempPath, sharedFilePath, overwrite: true);
                return true;
            }
            catch (IOException) when (attempt < MaxWriteRetries)
            {
                Thread.Sleep(WriteRetryDelayMs);
                continue;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { /* best-effort cleanup */ }
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// One-shot reconciliation. See class-level remarks for the full design.
    /// <para>
    /// Steps:
    /// 1. Resolve shared path via <see cref="SharedDirectoryProvider.GetSharedPath"/>.
    /// 2. Load embedded template (InvalidOperationException on missing/invalid).
    /// 3. Load shared file (FileNotFoundException/InvalidDataException on
    ///    missing/corrupt — these propagate to the caller).
    /// 4. Walk the template tree via <see cref="Merge"/> with a <see cref="MergeStats"/>
    ///    accumulator.
    /// 5. Skip backup + write if no changes (idempotent on unchanged input).
    /// 6. Backup pre-merge file via <see cref="CreateBackup"/>. On backup failure: abort,
    ///    do NOT write, return BackupPath = null. On write failure: the backup remains and
    ///    the merge is retried on next launch.
    /// 7. Atomic write via <see cref="WriteAtomic"/>.
    /// 8. Return a populated <see cref="MergeResult"/>.
    /// </para>
    /// </summary>
    public MergeResult MergeIfNeeded()
    {
        // Timing starts before template and file loading, so Duration includes the parse time.
        var stopwatch = Stopwatch.StartNew();
        var base_       = SharedDirectoryProvider.GetSharedPath();
        var sharedFile  = Path.Combine(base_, SettingsFileName);

        var template    = LoadTemplate();
        var shared      = LoadSharedFile(sharedFile);

        var stats = new MergeStats();
        // This loop repeats the per-key rules of Merge. The difference is that it decides the
        // denylist flag for each top-level key; Merge inherits the flag from here.
        foreach (var kvp in template)
        {
            var key          = kvp.Key;
            var templateNode = kvp.Value;

            if (!shared.ContainsKey(key))
            {
                shared[key] = templateNode?.DeepClone();
                stats.KeysAdded++;
                continue;
            }

            var sharedNode = shared[key];
            // The denylist is checked only against top-level keys. Inside a denylisted root the
            // flag is passed down unchanged, so every nested level keeps existing values and only
            // gains missing keys.
            var denylisted = DenylistRoots.Contains(key);

            if (templateNode is JsonObject tObj && sharedNode is JsonObject sObj)
            {
                Merge(tObj, sObj, denylisted, stats);
                continue;
            }

            if (denylisted) continue;

            if (IsKindMismatch(templateNode, sharedNode))
            {
                shared[key] = templateNode?.DeepClone();
                stats.TypeConflicts++;
                stats.KeysOverwritten++;
                continue;
            }

            if (!JsonNodeEquals(templateNode, sharedNode))
            {
                shared[key] = templateNode?.DeepClone();
                stats.KeysOverwritten++;
            }
        }

        // TypeConflicts is a subset of KeysOverwritten, so these two counts cover every change.
        bool changedAnything = stats.KeysAdded > 0 || stats.KeysOverwritten > 0;

        string? backupPath = null;
        if (changedAnything)
        {
            // Backup-before-overwrite contract. If backup fails, abort the merge, do NOT write,
            // and return a result without a backup path. The next launch retries cleanly.
            try
            {
                backupPath = CreateBackup(sharedFile);
            }
            catch (Exception)
            {
                // The counts describe changes that were made only in memory, so nothing on disk
                // differs from before.
                stopwatch.Stop();
                return new MergeResult(
                    KeysAdded: stats.KeysAdded,
                    KeysOverwritten: stats.KeysOverwritten,
                    TypeConflicts: stats.TypeConflicts,
                    BackupPath: null,
                    Duration: stopwatch.Elapsed);
            }

            // The return value is not checked. The result reports the counts and the backup path
            // even when the write did not happen.
            WriteAtomic(sharedFile, shared);
            // Always return normally — a write failure is a non-fatal degraded merge. The
            // missing keys are re-detected and merged again on the next launch.
        }

        stopwatch.Stop();
        return new MergeResult(
            KeysAdded: stats.KeysAdded,
            KeysOverwritten: stats.KeysOverwritten,
            TypeConflicts: stats.TypeConflicts,
            BackupPath: backupPath,
            Duration: stopwatch.Elapsed);
    }

    private static JsonObject LoadTemplate()
    {
        var asm = Assembly.GetExecutingAssembly();
        using var stream = asm.GetManifestResourceStream(TemplateResourceName)
            ?? throw new InvalidOperationException(
                $"Embedded template resource '{TemplateResourceName}' not found. This is a build error — verify Boost.csproj includes the EmbeddedResource entry.");
        var node = JsonNode.Parse(stream)
            ?? throw new InvalidOperationException($"Embedded template resource '{TemplateResourceName}' is empty or not valid JSON.");
        // JsonNode.Parse returns null for a literal null document, which the line above reports as
        // empty. A non-object root is reported here.
        return node as JsonObject ?? throw new InvalidOperationException($"Embedded template resource '{TemplateResourceName}' root is not a JSON object.");
    }

    private static JsonObject LoadSharedFile(string sharedFilePath)
    {
        // This check comes first so a missing file gets its own message naming the path, rather
        // than a generic read error.
        if (!File.Exists(sharedFilePath))
            throw new FileNotFoundException(
                $"AppSettings.json not found at '{sharedFilePath}'. Contact IT.",
                sharedFilePath);

        string raw;
        try { raw = File.ReadAllText(sharedFilePath); }
        catch (IOException ex)
        {
            throw new IOException($"AppSettings.json at '{sharedFilePath}' could not be read: {ex.Message}", ex);
        }

        JsonNode? parsed;
        try { parsed = JsonNode.Parse(raw); }
        catch (JsonException ex)
        {
            // Hint at recovery: backups live alongside, prefer Backups\.
            throw new InvalidDataException(
                $"AppSettings.json at '{sharedFilePath}' could not be parsed: {ex.Message}. " +
                $"Restore from a backup in '{Path.Combine(Path.GetDirectoryName(sharedFilePath)!, BackupsDirName)}'.", ex);
        }

        // A valid JSON document whose root is an array or a scalar is rejected here, the same way
        // corrupt text is.
        return parsed as JsonObject ?? throw new InvalidDataException(
            $"AppSettings.json at '{sharedFilePath}' root is not a JSON object.");
    }
}
