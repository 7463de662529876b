/*
 * Runs the built launcher under mono as child processes and checks its JSON reports, the files it
 * unpacks, the output it relays and its refusal messages. Run points XDG_DATA_HOME into a
 * temporary folder made for each instance, and Dispose deletes that folder recursively. Inventory
 * supplies the expected relative paths and SHA-256 hashes, and AssertHoldsPackage checks a folder
 * against them by content and by file count. A refusal is expected as exit code 1 with exactly one
 * message line on standard error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

// Runs the built launcher under mono as separate processes, each test with its own temporary
// folders and XDG_DATA_HOME, so that the per-user cache never reaches the home folder.
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// Four directory levels above the test binaries are taken as the repository root, and the
    /// launcher and payload paths are built from it.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private static readonly string Launcher = Path.Combine(Root, "src/bin/Debug/net48/Program.exe");
    private static readonly string Payload = Path.Combine(Root, "stubs/desktop-payload.zip");
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary folder.
    /// </summary>
    private readonly string temp = Directory.CreateTempSubdirectory("launcher-tests-").FullName;

    public void Dispose() => Directory.Delete(temp, true);

    private (int exit, string output, string error) Run(params string[] args)
    {
        // The launcher path goes first so that mono runs it, and the test's arguments follow as
        // separate list entries without any manual quoting.
        ProcessStartInfo start = new ProcessStartInfo("mono", args.Prepend(Launcher))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.Environment["XDG_DATA_HOME"] = Path.Combine(temp, "data");
        using Process process = Process.Start(start);
        // Standard error is read asynchronously while standard output is read synchronously, so a
        // full pipe on either stream cannot stall the child while the other is being drained.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    private static JsonElement Json(string output) => JsonDocument.Parse(output).RootElement;

    private static string Sha256(string file) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));

    private static JsonElement[] Inventory() =>
        Json(File.ReadAllText(Path.Combine(Root, "stubs/desktop-inventory.json"))).EnumerateArray().ToArray();

    private static void AssertHoldsPackage(string folder)
    {
        foreach (JsonElement member in Inventory())
        {
            // Each inventory member must exist at its relative path with the listed hash, and a
            // missing file makes ReadAllBytes throw.
            Assert.Equal(member.GetProperty("sha256").GetString(), Sha256(Path.Combine(folder, member.GetProperty("path").GetString())));
        }
        // The count catches extra files that the per-member loop cannot see, and only files are
        // counted, not directories.
        Assert.Equal(Inventory().Length, Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length);
    }

    private string Extracted(string name)
    {
        string folder = Path.Combine(temp, name);
        Assert.Equal(0, Run("--bootstrap-extract", folder).exit);
        return folder;
    }

    private void AssertRefused(string message, params string[] args)
    {
        var (exit, _, error) = Run(args);
        Assert.Equal(1, exit);
        Assert.Equal(message + "\n", error);
    }

    [Fact]
    public void VerifyChecksTheEmbeddedPackage()
    {
        var (exit, output, _) = Run("--bootstrap-verify");
        Assert.Equal(0, exit);
        Assert.True(Json(output).GetProperty("valid").GetBoolean());
        Assert.Equal(Inventory().Length, Json(output).GetProperty("entryCount").GetInt32());
        Assert.Equal(Sha256(Payload), Json(output).GetProperty("archiveSha256").GetString());
    }

    [Fact]
    public void ExtractWritesEveryMemberAndNothingElse()
    {
        string folder = Path.Combine(temp, "app");
        var (exit, output, _) = Run("--bootstrap-extract", folder);
        Assert.Equal(0, exit);
        Assert.Equal(folder, Json(output).GetProperty("destination").GetString());
        AssertHoldsPackage(folder);
    }

    [Fact]
    public void VerifyFolderAcceptsAnUnpackedFolder()
    {
        var (exit, output, _) = Run("--bootstrap-verify-folder", Extracted("app"));
        Assert.Equal(0, exit);
        Assert.True(Json(output).GetProperty("valid").GetBoolean());
    }

    [Fact]
    public void StartRelaysArgumentsUnchangedFromTheCachedApplication()
    {
        // These cover spaces, embedded quotes, a backslash before a quote, a trailing backslash
        // and an empty argument, all of which a naive command-line join would change.
        string[] args = { "a b", "q\"uote", "a\\\"b", "back\\slash\\", "" };
        var (exit, output, _) = Run(args);
        Assert.Equal(0, exit);
        // Each argument comes back as one line. Split leaves an empty piece after the final
        // newline and SkipLast drops it, so the empty argument survives as the last element.
        Assert.Equal(args, output.Split('\n').SkipLast(1));
        // The cache folder is named by the archive's SHA-256, so a different payload unpacks into
        // a different folder.
        AssertHoldsPackage(Path.Combine(temp, "data", "JalveTo Software", "Desktop Applications", "power-engine", Sha256(Payload)));
    }

    [Fact]
    public void StartRelaysTheApplicationsErrorAndExitCode()
    {
        // With no arguments the application writes its usage to standard error and exits 2, and
        // the launcher must pass both through.
        var (exit, output, error) = Run();
        Assert.Equal(2, exit);
        Assert.Equal("", output);
        Assert.StartsWith("usage:", error);
    }

    [Fact]
    public void UnknownBootstrapCommandFailsOnStandardError() =>
        AssertRefused("Unknown application verification command.", "--bootstrap-x");

    [Fact]
    public void ExtractRefusesAnExistingFolder() =>
        AssertRefused("Choose a new application extraction folder.", "--bootstrap-extract", temp);

    [Fact]
    public void VerifyFolderRefusesChangedExtraAndLinkedFiles()
    {
        string changed = Extracted("changed");
        File.AppendAllText(Path.Combine(changed, "docs/STAND-IN.txt"), "x");
        string extra = Extracted("extra");
        File.WriteAllText(Path.Combine(extra, "docs/extra.txt"), "x");
        string linked = Path.Combine(temp, "linked");
        // The link targets a valid extracted folder, so only the link itself can cause the
        // refusal.
        Directory.CreateSymbolicLink(linked, Extracted("target"));
        AssertRefused("An application file changed or is missing: docs/STAND-IN.txt", "--bootstrap-verify-folder", changed);
        AssertRefused("Unexpected cached application file.", "--bootstrap-verify-folder", extra);
        AssertRefused("Application storage cannot use linked folders or files.", "--bootstrap-verify-folder", linked);
    }
}
