/*
 * Tests for InstallEngine that build a fresh target tree for each case, feed it a zip payload, and
 * check the result. The payload is either the embedded payload.zip or one built in memory with a
 * SHA-256 manifest. The tests cover written files and backups, path validation, refusals that
 * leave the tree byte-for-byte unchanged, rollback after a late failure, and keeping existing
 * display settings. Snapshot compares whole trees before and after each install.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DradaDex;
using Xunit;

public class InstallEngineTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own unique folder, and Dispose deletes it recursively. xUnit builds a
    /// new instance per test, so tests never share files.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "BetaSetupTests-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(temp)) Directory.Delete(temp, true); }

    string Target(bool adminRoot = true)
    {
        var root = Path.Combine(temp, Guid.NewGuid().ToString("N"));
        // With adminRoot, the Server/AdminRoot folder is created, which a server install needs.
        // Without it, only the bare root exists, which triggers the "folder was not found"
        // refusal.
        Directory.CreateDirectory(adminRoot ? Path.Combine(root, "Server", "AdminRoot") : root);
        return root;
    }

    static string Line(string path, string content)
    {
        // A manifest row is the lowercase hex SHA-256 of the UTF-8 content, a tab, the path and a
        // newline. For example, Line("Testing/a.txt", "a") gives 64 hex characters followed by
        // "\tTesting/a.txt\n". Rows are concatenated for multi-file manifests.
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", "").ToLowerInvariant() + "\t" + path + "\n";
    }

    /// <summary>A zip holding the given manifest and the files given as path, content pairs.</summary>
    static Stream Zip(string manifest, params string[] files)
    {
        var stream = new MemoryStream();
        // leaveOpen is true so the MemoryStream outlives the archive. Disposing the archive writes
        // its central directory, and then the stream is rewound for reading.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            // Starting at -2 makes the first pass write manifest.tsv before stepping through the
            // path/content pairs. For files = {"a", "x"}: i = -2 writes the manifest, i = 0 writes
            // entry "a" with content "x", and i = 2 ends the loop.
            for (int i = -2; i < files.Length; i += 2)
                using (var writer = new StreamWriter(zip.CreateEntry(i < 0 ? "manifest.tsv" : files[i]).Open()))
                    writer.Write(i < 0 ? manifest : files[i + 1]);
        }
        stream.Position = 0;
        return stream;
    }

    static string Install(Stream payload, string root, bool server = true, bool app = false, Action finish = null)
    {
        // App and Backups both sit under root, and progress messages are discarded. finish is
        // passed straight to the engine, so a test can make the install fail after writing.
        return InstallEngine.Install(payload, root, Path.Combine(root, "App"), Path.Combine(root, "Backups"), server, app, message => { }, finish);
    }

    static string Snapshot(string root)
    {
        // Entries are sorted and files carry their contents, so equal strings mean the same paths
        // and the same contents.
        return string.Join("\n", Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).OrderBy(p => p)
            .Select(p => File.Exists(p) ? p + "=" + File.ReadAllText(p) : p));
    }

    [Fact]
    public void InstallBetaWritesServerComponentAndBacksUpReplacedFiles()
    {
        var root = Target();
        var data = Path.Combine(root, "Server", "PelneNoData");
        // The embedded payload is reopened on every call because each install consumes the stream.
        // Backups go outside root.
        Func<string> install = () =>
        {
            using (var payload = typeof(InstallEngine).Assembly.GetManifestResourceStream("payload.zip"))
                return InstallEngine.Install(payload, root, Path.Combine(root, "UnusedServerTools"), Path.Combine(temp, "Backups"), true, false, message => { });
        };
        var backup = install();
        using (var zip = new ZipArchive(typeof(InstallEngine).Assembly.GetManifestResourceStream("payload.zip")))
            foreach (var name in new[] { "allboard_v1.nxscript", "controlall_v1.nxscript" })
                using (var bytes = new MemoryStream())
                {
                    // Each script must match its Testing/ entry in the payload byte for byte.
                    zip.GetEntry("Testing/" + name).Open().CopyTo(bytes);
                    Assert.Equal(bytes.ToArray(), File.ReadAllBytes(Path.Combine(root, "Server", "AdminRoot", "Testing", name)));
                }
        Guid identity;
        // The identity file must hold a GUID in the hyphenated "D" format.
        Assert.True(Guid.TryParseExact(File.ReadAllText(Path.Combine(data, "server-identity.id")), "D", out identity));
        Assert.Contains("boardScript=allboard_v1.nxscript", File.ReadAllText(Path.Combine(data, "Displays", "all-main.display")));
        Assert.Equal("all-main\r\n", File.ReadAllText(Path.Combine(data, "Displays", "displays.registry")));
        Assert.True(File.Exists(Path.Combine(backup, "installed-files.tsv")));

        // A second install must leave the data folder identical, so the identity and display files
        // are not regenerated. The new backup holds two numbered .bak files plus the file list.
        var before = Snapshot(data);
        backup = install();
        Assert.Equal(before, Snapshot(data));
        Assert.Equal(new[] { "0000.bak", "0001.bak", "installed-files.tsv" }, Directory.GetFiles(backup).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void AppComponentInstallsUnderAppRoot()
    {
        var root = Target(false);
        // A ServerTools/ path maps under the app root, so ServerTools/bin/tool.txt lands at
        // App/bin/tool.txt. With server false, no Server folder appears, even though root has no
        // AdminRoot.
        Install(Zip(Line("ServerTools/bin/tool.txt", "tool"), "ServerTools/bin/tool.txt", "tool"), root, false, true);
        Assert.Equal("tool", File.ReadAllText(Path.Combine(root, "App", "bin", "tool.txt")));
        Assert.False(Directory.Exists(Path.Combine(root, "Server")));
    }

    [Fact]
    public void SafePathMapsUnderRootAndRefusesEscapes()
    {
        var root = Target();
        Assert.Equal(Path.Combine(root, "img", "a.png"), InstallEngine.SafePath(root, "img/a.png"));
        // These are rejected in order: empty, rooted, containing a colon, parent segments, a dot
        // segment, an empty segment, and segments ending in a dot or a space.
        foreach (var bad in new[] { "", "/etc/passwd", "a:b", "../x", "a/../../x", "a/./b", "a//b", "a./b", "a /b" })
            Assert.Throws<InvalidDataException>(() => InstallEngine.SafePath(root, bad));
        var link = Path.Combine(root, "link");
        // The symlink is made with the Unix ln tool. A root reached through the link must raise
        // IOException rather than InvalidDataException.
        Process.Start("ln", "-s \"" + temp + "\" \"" + link + "\"").WaitForExit();
        Assert.Throws<IOException>(() => InstallEngine.SafePath(Path.Combine(link, "sub"), "a.txt"));
    }

    /// <summary>
    /// Asserts that the install throws an exception whose message contains the given text, and that
    /// the whole root tree, including any arranged files, is unchanged.
    /// </summary>
    void Refused(string message, Action<string> arrange, Stream payload, bool adminRoot = true, bool server = true)
    {
        var root = Target(adminRoot);
        arrange(root);
        var before = Snapshot(root);
        var error = Assert.ThrowsAny<Exception>(() => Install(payload, root, server));
        Assert.Contains(message, error.Message);
        Assert.Equal(before, Snapshot(root));
    }

    [Fact]
    public void RefusalsLeaveTargetUntouched()
    {
        Action<string> none = root => { };
        Func<Stream> good = () => Zip(Line("Testing/a.txt", "a"), "Testing/a.txt", "a");
        Refused("Select a component", none, good(), server: false);
        Refused("Server\\AdminRoot folder was not found", none, good(), adminRoot: false);
        // An all-zero GUID in an existing identity file is refused.
        Refused("server identity is invalid", root =>
        {
            Directory.CreateDirectory(Path.Combine(root, "Server", "PelneNoData"));
            File.WriteAllText(Path.Combine(root, "Server", "PelneNoData", "server-identity.id"), Guid.Empty.ToString());
        }, good());
        // The manifest hashes "a" but the zip stores "b".
        Refused("integrity check failed", none, Zip(Line("Testing/a.txt", "a"), "Testing/a.txt", "b"));
        // The zip holds an entry that the empty manifest does not list.
        Refused("Unlisted payload file", none, Zip("", "Testing/a.txt", "a"));
        // The manifest lists a file that the zip lacks.
        Refused("Missing payload files", none, Zip(Line("Testing/a.txt", "a")));
        Refused("Unknown component", none, Zip(Line("Other/a.txt", "a"), "Other/a.txt", "a"));
        // A directory sits where a payload file would be written.
        Refused("A directory occupies", root => Directory.CreateDirectory(Path.Combine(root, "Server", "AdminRoot", "Testing", "a.txt")), good());
    }

    [Fact]
    public void FailureAfterWritingRollsBack()
    {
        var root = Target();
        var testing = Path.Combine(root, "Server", "AdminRoot", "Testing");
        Directory.CreateDirectory(testing);
        File.WriteAllText(Path.Combine(testing, "a.txt"), "old");
        // a.txt already holds "old" and b.txt is new. finish throws, and the engine reports this
        // as an IOException saying the replaced files were restored.
        var error = Assert.Throws<IOException>(() => Install(Zip(Line("Testing/a.txt", "a") + Line("Testing/b.txt", "b"), "Testing/a.txt", "a", "Testing/b.txt", "b"),
            root, finish: () => { throw new InvalidOperationException("finish failed"); }));
        Assert.Contains("replaced files were restored", error.Message);
        Assert.Equal("old", File.ReadAllText(Path.Combine(testing, "a.txt")));
        // After rollback, only the original a.txt is left under Server: b.txt is gone and no data
        // folder was created.
        Assert.Equal(new[] { Path.Combine(testing, "a.txt") }, Directory.GetFiles(Path.Combine(root, "Server"), "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void ExistingDisplaySettingsAreKept()
    {
        var root = Target();
        var displays = Path.Combine(root, "Server", "PelneNoData", "Displays");
        Directory.CreateDirectory(displays);
        File.WriteAllText(Path.Combine(displays, "custom.display"), "displayId=custom");
        // With a display file already present, the install adds no default display or registry
        // file.
        Install(Zip(Line("Testing/a.txt", "a"), "Testing/a.txt", "a"), root);
        Assert.Equal(new[] { Path.Combine(displays, "custom.display") }, Directory.GetFiles(displays));
    }
}
