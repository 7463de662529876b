/*
 * Checks and unpacks an application carried as embedded resources, then either reports on it or
 * runs it. A JSON inventory lists each member's path, size and SHA-256, and is itself checked
 * against a fixed digest before it is parsed. The zip payload is checked against a fixed length
 * and digest and must match the inventory one-to-one. Main either answers a --bootstrap- command
 * and prints JSON, or extracts the payload into a per-user cache folder named by the zip digest
 * and runs the packaged executable, relaying its output and exit code. Every path is checked for
 * unsafe names and reparse points before use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class DesktopBootstrap
{
    /// <summary>
    /// The inventory text may be at most 16 Mi characters and nested at most 32 levels deep.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer
    {
        MaxJsonLength = 16 * 1024 * 1024,
        RecursionLimit = 32
    };

    /// <summary>
    /// One inventory entry. The field names are the inventory's JSON keys, so renaming a field
    /// breaks deserialization.
    /// </summary>
    internal sealed class Member
    {
        public string path;
        public long bytes;
        public string sha256;
    }

    /// <summary>
    /// Reads from the stream's current position to its end, so callers that parse afterwards must
    /// rewind. The result is lowercase hex with no dashes, the same form the inventory regex and
    /// the BootstrapIdentity digests use.
    /// </summary>
    private static string Hash(Stream input)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] digest = sha.ComputeHash(input);
            return BitConverter.ToString(digest).Replace("-", "").ToLowerInvariant();
        }
    }

    private static string HashFile(string file)
    {
        using (FileStream input = File.OpenRead(file))
        {
            return Hash(input);
        }
    }

    /// <summary>
    /// Fails with a readable message rather than returning null, so callers never need their own
    /// missing-resource check.
    /// </summary>
    private static Stream Resource(string name)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        Stream stream = assembly.GetManifestResourceStream(name);
        if (stream == null)
        {
            throw new InvalidDataException("The application package is incomplete.");
        }
        return stream;
    }

    private static Member[] Manifest()
    {
        using (Stream stream = Resource("desktop-inventory.json"))
        {
            // The inventory is hashed before it is parsed, so the deserializer only ever sees the
            // exact bytes the fixed digest names. The size cap is the serializer's MaxJsonLength.
            if (stream.Length > Json.MaxJsonLength ||
                Hash(stream) != BootstrapIdentity.InventorySha256)
            {
                throw new InvalidDataException("The application inventory failed verification.");
            }

            // Hash left the stream at its end, so it is rewound before the text is read.
            stream.Position = 0;
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                Member[] members = Json.Deserialize<Member[]>(reader.ReadToEnd());
                // The bounds checked here are at most 30000 members, each of 1 to 1073741824 bytes
                // (1 GiB), and a running total of at most 4294967296 bytes (4 GiB). For example,
                // five members of 1 GiB each fail on the fifth one.
                if (members == null || members.Length == 0 || members.Length > 30000)
                {
                    throw new InvalidDataException("The application inventory is invalid.");
                }
                // Paths must be unique ignoring case, so two members can never land on the same
                // file in a case-insensitive file system.
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long bytes = 0;
                foreach (Member member in members)
                {
                    SafeName(member.path);
                    if (!names.Add(member.path) ||
                        member.bytes <= 0 ||
                        member.bytes > 1073741824L ||
                        checked(bytes += member.bytes) > 4294967296L ||
                        !Regex.IsMatch(member.sha256 ?? "", "^[a-f0-9]{64}$"))
                    {
                        throw new InvalidDataException("The application inventory contains an invalid member.");
                    }
                }
                return members;
            }
        }
    }

    /// <summary>
    /// Accepts only relative, forward-slash paths whose segments are plain file names. Colons are
    /// rejected, which rules out drive letters and alternate streams.
    /// </summary>
    private static void SafeName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 1024 || name.IndexOf('\\') >= 0 ||
            name.IndexOf(':') >= 0 || name.StartsWith("/", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Unsafe application member.");
        }
        foreach (string part in name.Split('/'))
        {
            // Empty segments catch "a//b" and a trailing slash. Names ending in a dot or space are
            // rejected because Windows trims those characters. The device-name pattern rejects
            // both "nul" and "nul.txt" but lets "console" through.
            if (part.Length == 0 || part == "." || part == ".." ||
                part.EndsWith(".", StringComparison.Ordinal) ||
                part.EndsWith(" ", StringComparison.Ordinal) ||
                part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                Regex.IsMatch(part, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])([.]|$)", RegexOptions.IgnoreCase))
            {
                throw new InvalidDataException("Unsafe application member.");
            }
        }
    }

    /// <summary>
    /// Walks from the full path up to the volume root, where GetDirectoryName returns null. Each
    /// component that exists is checked for a reparse point, and components that do not exist yet
    /// are skipped.
    /// </summary>
    private static void NoLinks(string target)
    {
        string current = Path.GetFullPath(target);
        while (current != null)
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Application storage cannot use linked folders or files.");
            }
            current = Path.GetDirectoryName(current);
        }
    }

    /// <summary>
    /// Maps an inventory path to a full path inside the folder. The root gets a trailing separator
    /// so a candidate such as C:\app2\x is not taken as lying inside C:\app.
    /// </summary>
    private static string Child(string folder, string relative)
    {
        SafeName(relative);
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string candidate = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The application member escapes its folder.");
        }
        NoLinks(candidate);
        return candidate;
    }

    /// <summary>
    /// Returns an open archive that the caller must dispose. If any check fails, the underlying
    /// stream is disposed in the catch block before the exception is rethrown.
    /// </summary>
    private static ZipArchive Archive(Member[] members)
    {
        Stream stream = Resource("desktop-payload.zip");
        ZipArchive archive = null;
        try
        {
            if (stream.Length != BootstrapIdentity.ArchiveBytes ||
                Hash(stream) != BootstrapIdentity.ArchiveSha256)
            {
                throw new InvalidDataException("The application package failed verification.");
            }
            stream.Position = 0;
            archive = new ZipArchive(stream, ZipArchiveMode.Read);
            // Matching counts, together with per-entry uniqueness and a lookup in the inventory,
            // make entries and members correspond one-to-one.
            if (archive.Entries.Count != members.Length)
            {
                archive.Dispose();
                throw new InvalidDataException("Unexpected application package members.");
            }
            Dictionary<string, Member> expected = new Dictionary<string, Member>(StringComparer.Ordinal);
            foreach (Member member in members)
            {
                expected.Add(member.path, member);
            }
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                SafeName(entry.FullName);
                Member item;
                // The upper 16 bits of ExternalAttributes hold a Unix file mode, and 0xA000 is the
                // symbolic-link type, so link entries are refused. Sizes come from the entry
                // header, and the contents are hashed later in VerifyArchive or ExtractFresh.
                if (!seen.Add(entry.FullName) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 ||
                    !expected.TryGetValue(entry.FullName, out item) || entry.Length != item.bytes)
                {
                    archive.Dispose();
                    throw new InvalidDataException("Unexpected application package member.");
                }
            }
            return archive;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Hashes each member's decompressed data without writing anything to disk. Archive has already
    /// guaranteed that GetEntry finds every member.
    /// </summary>
    private static void VerifyArchive(Member[] members)
    {
        using (ZipArchive archive = Archive(members))
        {
            foreach (Member member in members)
            {
                using (Stream input = archive.GetEntry(member.path).Open())
                {
                    if (Hash(input) != member.sha256)
                    {
                        throw new InvalidDataException("An application package member failed verification: " + member.path);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Works in two passes. First each member must exist with its listed size and hash. Then a walk
    /// of the whole tree fails on any file that is not a member, and the final count confirms
    /// nothing is missing.
    /// </summary>
    private static void VerifyFolder(string folder, Member[] members)
    {
        NoLinks(folder);
        HashSet<string> expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Member member in members)
        {
            string file = Child(folder, member.path);
            expected.Add(file);
            if (!File.Exists(file) || new FileInfo(file).Length != member.bytes || HashFile(file) != member.sha256)
            {
                throw new InvalidDataException("An application file changed or is missing: " + member.path);
            }
        }
        Stack<string> pending = new Stack<string>();
        pending.Push(folder);
        int count = 0;
        while (pending.Count > 0)
        {
            foreach (string entry in Directory.GetFileSystemEntries(pending.Pop()))
            {
                NoLinks(entry);
                if (Directory.Exists(entry))
                {
                    pending.Push(entry);
                    continue;
                }
                // The expected set holds full paths built by Child, so each entry is normalized
                // the same way before the lookup.
                if (!expected.Contains(Path.GetFullPath(entry)))
                {
                    throw new InvalidDataException("Unexpected cached application file.");
                }
                count++;
            }
        }
        if (count != members.Length)
        {
            throw new InvalidDataException("The cached application is incomplete.");
        }
    }

    /// <summary>
    /// Requires a folder that does not exist yet, so extracted files can never mix with older ones.
    /// The link check runs again after creation in case the new folder resolves through a link.
    /// </summary>
    private static void ExtractFresh(string folder, Member[] members)
    {
        folder = Path.GetFullPath(folder);
        NoLinks(folder);
        if (File.Exists(folder) || Directory.Exists(folder))
        {
            throw new IOException("Choose a new application extraction folder.");
        }
        Directory.CreateDirectory(folder);
        NoLinks(folder);
        using (ZipArchive archive = Archive(members))
        {
            foreach (Member member in members)
            {
                string target = Child(folder, member.path);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                NoLinks(target);
                using (Stream input = archive.GetEntry(member.path).Open())
                using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    input.CopyTo(output);
                }
                // Each written file is reread from disk and hashed. A final VerifyFolder then
                // confirms the tree holds nothing beyond the members.
                if (new FileInfo(target).Length != member.bytes || HashFile(target) != member.sha256)
                {
                    throw new InvalidDataException("An extracted application file failed verification: " + member.path);
                }
            }
        }
        VerifyFolder(folder, members);
    }

    /// <summary>
    /// The cache folder is named by the archive digest, so a payload with different contents gets
    /// its own folder. A folder that already exists is fully reverified on every launch.
    /// </summary>
    private static string CachedApplication(Member[] members)
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string root = Path.Combine(local, "JalveTo Software", "Desktop Applications", BootstrapIdentity.ProductId);
        NoLinks(root);
        Directory.CreateDirectory(root);
        NoLinks(root);
        string final = Path.Combine(root, BootstrapIdentity.ArchiveSha256);
        if (Directory.Exists(final))
        {
            VerifyFolder(final, members);
            return final;
        }

        // Extraction goes into a randomly named staging folder and is then moved into place, so a
        // half-written tree never appears under the final name.
        string staging = Path.Combine(root, ".preparing-" + Guid.NewGuid().ToString("N"));
        ExtractFresh(staging, members);
        try
        {
            Directory.Move(staging, final);
        }
        catch (IOException)
        {
            // If the move failed but the final folder now exists, as when another launch finished
            // first, that folder is used once it passes verification.
            if (!Directory.Exists(final))
            {
                throw;
            }
            VerifyFolder(final, members);
        }
        VerifyFolder(final, members);
        return final;
    }

    /// <summary>
    /// Quotes one argument so the standard Windows command-line parser gives back the same string.
    /// Backslashes only need escaping before a quote or at the end of the value. For example, a\"b
    /// becomes "a\\\"b", C:\dir\ becomes "C:\dir\\", and an empty value becomes "".
    /// </summary>
    private static string Quote(string value)
    {
        StringBuilder builder = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in value)
        {
            if (c == '\\')
            {
                slashes++;
                continue;
            }
            if (c == '"')
            {
                builder.Append('\\', slashes * 2 + 1);
            }
            else
            {
                builder.Append('\\', slashes);
            }
            builder.Append(c);
            slashes = 0;
        }
        builder.Append('\\', slashes * 2);
        return builder.Append('"').ToString();
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // These switches turn off legacy path normalization and the long-path block. They are set
        // first, before any file API runs.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        // Any first argument starting with --bootstrap- counts as a command, even an unknown one.
        // Commands report errors on standard error instead of in a message box.
        bool bootstrap = args.Length > 0 && args[0].StartsWith("--bootstrap-", StringComparison.Ordinal);
        try
        {
            // The inventory is loaded and verified before every command, including the launch
            // path.
            Member[] members = Manifest();
            if (args.Length == 1 && args[0] == "--bootstrap-verify")
            {
                VerifyArchive(members);
                Console.WriteLine(Json.Serialize(new
                {
                    valid = true,
                    productName = BootstrapIdentity.ProductName,
                    version = BootstrapIdentity.Version,
                    entryCount = members.Length,
                    archiveSha256 = BootstrapIdentity.ArchiveSha256,
                    cached = false
                }));
                return 0;
            }
            if (args.Length == 2 && args[0] == "--bootstrap-extract")
            {
                ExtractFresh(args[1], members);
                Console.WriteLine(Json.Serialize(new
                {
                    valid = true,
                    productName = BootstrapIdentity.ProductName,
                    version = BootstrapIdentity.Version,
                    entryCount = members.Length,
                    destination = Path.GetFullPath(args[1]),
                    cached = false
                }));
                return 0;
            }
            if (args.Length == 2 && args[0] == "--bootstrap-verify-folder")
            {
                VerifyFolder(args[1], members);
                Console.WriteLine(Json.Serialize(new
                {
                    valid = true,
                    entryCount = members.Length,
                    cached = false
                }));
                return 0;
            }
            if (bootstrap)
            {
                throw new ArgumentException("Unknown application verification command.");
            }

            // Default path: every argument is passed through unchanged to the cached executable.
            // Child checks the executable name, and VerifyFolder has already confirmed that the
            // cached folder holds only members.
            string application = CachedApplication(members);
            List<string> parts = new List<string>();
            foreach (string arg in args)
            {
                parts.Add(Quote(arg));
            }
            // Redirecting output and error requires UseShellExecute to be false.
            ProcessStartInfo start = new ProcessStartInfo(Child(application, BootstrapIdentity.Executable), string.Join(" ", parts))
            {
                UseShellExecute = false,
                WorkingDirectory = application,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = new Process { StartInfo = start })
            {
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs line)
                {
                    if (line.Data != null)
                    {
                        Console.Out.WriteLine(line.Data);
                    }
                };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs line)
                {
                    if (line.Data != null)
                    {
                        Console.Error.WriteLine(line.Data);
                    }
                };
                if (!process.Start())
                {
                    throw new IOException("The application could not be started.");
                }
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Called without a timeout, WaitForExit also waits for the asynchronous output and
                // error readers to drain, so no trailing lines are lost before the exit code is
                // returned.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        catch (Exception error)
        {
            if (bootstrap)
            {
                Console.Error.WriteLine(error.Message);
            }
            else
            {
                MessageBox.Show(error.Message, BootstrapIdentity.ProductName,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
    }
}

/// <summary>
/// These values must agree with the embedded resources. Changing the payload means updating
/// ArchiveBytes, ArchiveSha256 and InventorySha256 together, and changing ProductId changes the
/// cache folder.
/// </summary>
internal static class BootstrapIdentity
{
    internal const string ProductId = "power-engine";
    internal const string ProductName = "JalveTo Power Engine for 8-Bits";
    internal const string Version = "2.3.16";
    /// <summary>
    /// This is a relative member path and goes through the same checks as inventory names.
    /// </summary>
    internal const string Executable = "PowerEngine.exe";
    internal const string ArchiveSha256 = "9384f6f9a8308326d638fb75709d6a0f3c3da2f6d468fa0d8603601251ce902a";
    internal const string InventorySha256 = "55a63d4d5752c34f5387f52e4c2500bf18e48424e94db643fe07c25cf81e2e8f";
    internal const long ArchiveBytes = 2212L;
}
