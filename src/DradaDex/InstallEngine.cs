/*
 * Verifies a zip payload against its embedded manifest and copies the listed files into the chosen
 * install roots, with backup and rollback. Install reads and hashes every entry into memory and
 * maps each to a destination through SafePath. It adds server seed files if needed and rejects any
 * destination that is already a directory. Only then does it write anything. It backs up each file
 * it is about to overwrite and logs each write in completed. If any step fails, the catch block
 * replays that log in reverse to undo the work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace DradaDex
{
    public static class InstallEngine
    {
        /// <summary>
        /// Resolves a package-relative path under root, or throws if the path could escape root or
        /// pass through a link. Forward and back slashes are both accepted as separators.
        /// </summary>
        public static string SafePath(string root, string relative)
        {
            // Colons are refused anywhere, which blocks drive-relative forms such as "C:x" as well
            // as alternate data stream names.
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":")) throw new InvalidDataException("Invalid package path");
            var segments = relative.Replace('\\', '/').Split('/');
            foreach (var segment in segments)
            {
                // Each segment must be non-empty, not "." or "..", and have no trailing space or
                // dot. For example, "a//b" and "img./x.png" both throw, while "img/x.png" passes.
                if (segment == ".." || segment == "." || segment.Length == 0 || segment.TrimEnd(' ', '.') != segment) throw new InvalidDataException("Invalid package path");
            }
            var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator on the root prefix stops a sibling folder matching. With root
            // C:\R, the path C:\R2\x fails because it does not start with "C:\R\". The comparison
            // ignores case.
            if (!path.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package path leaves destination");
            // Walks from the target up to the volume root, covering ancestors above root as well.
            // It throws if any existing file or folder on that chain is a reparse point. Missing
            // levels are skipped.
            for (var cur = path; !string.IsNullOrEmpty(cur); cur = Path.GetDirectoryName(cur))
            {
                if ((Directory.Exists(cur) || File.Exists(cur)) && (File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0) throw new IOException("Install path contains a link: " + cur);
            }
            return path;
        }

        /// <summary>
        /// Returns the SHA-256 digest as 64 lowercase hex characters with no dashes, which is the
        /// form the manifest checksums are compared in.
        /// </summary>
        static string Hash(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Returns the backup folder path on success. At least one of server or app must be true.
        /// The progress callback is invoked without a null check, so a callback must be supplied.
        /// The payload stream is left open for the caller.
        /// </summary>
        public static string Install(Stream payload, string proScoreRoot, string appRoot, string backupRoot, bool server, bool app, Action<string> progress, Action finish = null)
        {
            if (!server && !app) throw new InvalidOperationException("Select a component.");
            if (server && !Directory.Exists(Path.Combine(proScoreRoot, "Server", "AdminRoot")))
                throw new InvalidOperationException("Install ProScore5 first. Its Server\\AdminRoot folder was not found.");
            var dataDir = Path.Combine(proScoreRoot, "Server", "PelneNoData");
            var identity = Path.Combine(dataDir, "server-identity.id");
            Guid existingIdentity;
            // An identity file that exists but is not a hyphenated GUID, or is the all-zero GUID,
            // stops the install before anything is read or written.
            if (server && File.Exists(identity) &&
                (!Guid.TryParseExact(File.ReadAllText(identity).Trim(), "D", out existingIdentity) || existingIdentity == Guid.Empty))
                throw new InvalidOperationException("Existing server identity is invalid. Restore its backup before installing.");
            // A timestamp plus a random GUID gives each run its own backup folder, even when two
            // runs start in the same second.
            var backup = Path.Combine(backupRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
            var completed = new List<Tuple<string, string>>();
            var files = new List<Tuple<string, byte[]>>();

            using (var zip = new ZipArchive(payload, ZipArchiveMode.Read, true))
            {
                var expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Each manifest line must be "checksum<TAB>path". Paths are keyed
                // case-insensitively, and a repeated path makes Dictionary.Add throw.
                using (var manifest = new StreamReader(zip.GetEntry("manifest.tsv").Open()))
                {
                    string line;
                    while ((line = manifest.ReadLine()) != null)
                    {
                        var parts = line.Split('\t');
                        if (parts.Length != 2) throw new InvalidDataException("Invalid manifest");
                        expected.Add(parts[1], parts[0]);
                    }
                }
                // Every entry other than the manifest must be listed and must match its checksum.
                // A folder entry such as "Testing/img/" ends in an empty segment, so SafePath
                // rejects it.
                foreach (var entry in zip.Entries)
                {
                    if (entry.FullName == "manifest.tsv") continue;
                    string checksum;
                    if (!expected.TryGetValue(entry.FullName, out checksum)) throw new InvalidDataException("Unlisted payload file");
                    byte[] bytes;
                    using (var source = new MemoryStream())
                    {
                        using (var input = entry.Open()) input.CopyTo(source);
                        bytes = source.ToArray();
                    }
                    if (Hash(bytes) != checksum) throw new InvalidDataException("Package integrity check failed: " + entry.FullName);
                    // Removing the matched name means a second entry with the same name (ignoring
                    // case) is reported as unlisted.
                    expected.Remove(entry.FullName);
                    string destination = null;
                    // The prefix is stripped by length: 8 characters for "Testing/" and 12 for
                    // "ServerTools/". The remaining path is resolved under that component's root.
                    if (entry.FullName.StartsWith("Testing/"))
                    {
                        if (server)
                            destination = SafePath(Path.Combine(proScoreRoot, "Server", "AdminRoot", "Testing"), entry.FullName.Substring(8));
                    }
                    else if (entry.FullName.StartsWith("ServerTools/"))
                    {
                        if (app) destination = SafePath(appRoot, entry.FullName.Substring(12));
                    }
                    else throw new InvalidDataException("Unknown component");
                    // Entries for a component that was not selected are still verified but are not
                    // queued for writing.
                    if (destination != null) files.Add(Tuple.Create(destination, bytes));
                }
                // Any manifest line with no matching entry fails the whole package, and this
                // happens before any file is touched.
                if (expected.Count != 0) throw new InvalidDataException("Missing payload files");
            }

            if (server)
            {
                // A new identity is queued only when none exists. An existing valid one is never
                // overwritten.
                if (!File.Exists(identity))
                    files.Add(Tuple.Create(SafePath(dataDir, "server-identity.id"), Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("D"))));
                var displayDir = Path.Combine(dataDir, "Displays");
                var registry = SafePath(displayDir, "displays.registry");
                // Default display files are seeded only when there is no registry and no *.display
                // file, so existing display setups are left unchanged.
                if (!File.Exists(registry) && (!Directory.Exists(displayDir) || Directory.GetFiles(displayDir, "*.display").Length == 0))
                {
                    files.Add(Tuple.Create(SafePath(displayDir, "all-main.display"), Encoding.UTF8.GetBytes(
                        "schemaVersion=1\r\ndisplayId=all-main\r\ntextEncoding=base64url\r\ndisplayName=NGgx\r\n" +
                        "nameKey=4x1\r\neventType=all\r\nboardScript=allboard_v1.nxscript\r\n" +
                        "controlScript=controlall_v1.nxscript\r\nhidden=0\r\n")));
                    files.Add(Tuple.Create(registry, Encoding.UTF8.GetBytes("all-main\r\n")));
                }
            }

            // This check runs before the backup folder is created, so this failure leaves nothing
            // on disk.
            foreach (var file in files)
                if (Directory.Exists(file.Item1)) throw new IOException("A directory occupies a file destination: " + file.Item1);
            Directory.CreateDirectory(backup);
            try
            {
                int index = 0;
                foreach (var item in files)
                {
                    var destination = item.Item1;
                    string backupFile = null;
                    // Only files being overwritten get a backup. They are numbered in order as
                    // 0000.bak, 0001.bak and so on, so index counts backups, not files.
                    if (File.Exists(destination))
                    {
                        backupFile = Path.Combine(backup, (index++).ToString("D4") + ".bak");
                        File.Copy(destination, backupFile);
                    }
                    // The entry is logged before writing so that a partially written file is still
                    // rolled back. A null backup marks a new file, which rollback deletes.
                    completed.Add(Tuple.Create(destination, backupFile));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    File.WriteAllBytes(destination, item.Item2);
                    // Reading the file back and hashing it confirms the bytes on disk match the
                    // verified payload bytes.
                    if (Hash(File.ReadAllBytes(destination)) != Hash(item.Item2)) throw new IOException("Installed verification failed: " + destination);
                    progress("Installed " + Path.GetFileName(destination));
                }
                var restore = new List<string>();
                // The restore log pairs each destination with its backup file, or with "NEW FILE",
                // and is kept in the backup folder.
                foreach (var item in completed) restore.Add(item.Item1 + "\t" + (item.Item2 ?? "NEW FILE"));
                File.WriteAllLines(Path.Combine(backup, "installed-files.tsv"), restore);
                if (finish != null) finish();
                return backup;
            }
            catch (Exception ex)
            {
                var failures = new List<string>();
                // Rollback runs newest first and keeps going after individual failures, collecting
                // them. The backup folder is kept in every case.
                for (int i = completed.Count - 1; i >= 0; i--)
                {
                    var item = completed[i];
                    try
                    {
                        if (item.Item2 == null) { if (File.Exists(item.Item1)) File.Delete(item.Item1); }
                        else File.Copy(item.Item2, item.Item1, true);
                    }
                    catch (Exception restoreError) { failures.Add(item.Item1 + ": " + restoreError.Message); }
                }
                // The original exception is kept as the inner exception in both outcomes. The
                // message says whether manual restoration from the backup folder is needed.
                if (failures.Count > 0) throw new IOException("Install failed; some files need restoration from " + backup + "\n" + string.Join("\n", failures.ToArray()), ex);
                throw new IOException("Install failed; replaced files were restored. " + ex.Message, ex);
            }
        }
    }
}
