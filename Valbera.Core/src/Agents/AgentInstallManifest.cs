using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Valbera.Core.Agents
{
    /// <summary>
    /// What each agent file's install actually changed, written as agents.json.
    /// It is what lets removal undo what installation did and nothing more. The file
    /// is deleted once no records remain.
    /// </summary>
    public sealed class AgentInstallManifest
    {
        /// <summary>
        /// Indented so the manifest stays readable when opened by hand.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

        /// <summary>
        /// Bumped when what is recorded changes, so a later reader knows what an
        /// older file means instead of guessing.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        /// <summary>
        /// Paths are matched without regard to case, so the same file recorded under two casings
        /// shares one record.
        /// </summary>
        public Dictionary<string, AgentInstallRecord> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public AgentInstallRecord Find(string? file) =>
            file != null && Files.TryGetValue(file, out var record) ? record : null;

        public static AgentInstallManifest Load(string? path)
        {
            try
            {
                if (path == null || !File.Exists(path))
                    return new AgentInstallManifest();
                var loaded = JsonSerializer.Deserialize<AgentInstallManifest>(File.ReadAllText(path)) ?? new AgentInstallManifest();
                // The deserializer builds a case-sensitive dictionary, so the loaded entries are
                // copied into a case-insensitive one; a missing "Files" becomes empty.
                loaded.Files = new Dictionary<string, AgentInstallRecord>(loaded.Files ?? new(), StringComparer.OrdinalIgnoreCase);
                return loaded;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // An unreadable or corrupt manifest is treated as empty, so removal then has no
                // record to act on.
                return new AgentInstallManifest();
            }
        }

        public void Save(string? path)
        {
            if (path == null)
                return;
            try
            {
                // With nothing left to record, the file itself is removed rather than saved empty.
                if (Files.Count == 0)
                {
                    if (File.Exists(path))
                        File.Delete(path);
                    return;
                }
                AgentConfigFile.WriteAllText(path, JsonSerializer.Serialize(this, Options), new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A record of what was installed being unsavable must not undo an install that succeeded.
            }
        }

        /// <summary>Records what an install changed in a file, merging into a record already kept for the same file.</summary>
        public void RecordInstall(string file, bool createdFile, bool addedContainer, IEnumerable<string> createdFolders, string backup)
        {
            if (!Files.TryGetValue(file, out var record))
            {
                record = new AgentInstallRecord();
                Files[file] = record;
            }
            // Flags only ever turn on: a later install that found the file already present must
            // not hide that an earlier one created it.
            record.CreatedFile |= createdFile;
            record.AddedContainer |= addedContainer;
            foreach (var folder in createdFolders ?? Enumerable.Empty<string>())
                if (!record.CreatedFolders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                    record.CreatedFolders.Add(folder);
            // Longest paths first puts a child folder ahead of its parent, so removal empties the
            // deepest folder before trying the one above it.
            record.CreatedFolders = record.CreatedFolders.OrderByDescending(f => f.Length).ToList();
            // A null backup means none was made for this install.
            if (backup != null)
                record.Backups.Add(backup);
        }
    }
}
