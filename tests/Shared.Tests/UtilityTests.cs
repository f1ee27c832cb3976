/*
 * Tests helpers from Shared.Utility: running processes with output capture and timeouts, splitting
 * distinguished names, filesystem operations, building zips, picking version-named directories,
 * shuffling in place, and an enum JSON converter driven by JsonPropertyName. Each test instance
 * gets its own temp directory from Filesystem.CreateTempDirectory, and Dispose removes it; the
 * filesystem tests work only inside that directory. The process tests run shell commands and
 * sleep.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Shared.Utility;
using Shared.Utility.Json;

namespace Shared.Tests;

public class UtilityTests : IDisposable
{
    private readonly string _dir = Filesystem.CreateTempDirectory();

    public void Dispose() => Filesystem.RemoveFolder(_dir);

    [Fact]
    public async Task ConsoleExecutorRunsShellAndReportsExitCode()
    {
        // Standard output and standard error are captured separately without trailing newlines,
        // the exit code 3 is returned, and FullOutput ends with an exit note.
        var result = await ConsoleExecutor.ExecuteShellAsync("echo out; echo err 1>&2; exit 3");

        Assert.Equal(("out", "err", 3, false), (result.StandardOutput, result.StandardError, result.ExitCode, result.TimedOut));
        Assert.EndsWith("Process has exited with code 3", result.FullOutput);
    }

    [Fact]
    public async Task ConsoleExecutorKillsOnTimeout()
    {
        // sleep 10 outlasts the given limit, so the process is killed, TimedOut is set and
        // ExitCode stays null.
        var result = await ConsoleExecutor.ExecuteAsync("sleep", "10", 300);

        Assert.True(result.TimedOut);
        Assert.Null(result.ExitCode);
        Assert.EndsWith("[Process timed out]", result.FullOutput);
    }

    /// <summary>
    /// An escaped comma stays inside its value with the backslash, text without "=" gives an empty
    /// key, and empty input gives no pairs.
    /// </summary>
    [Theory]
    [InlineData("CN=a,OU=b,CN=c", "CN:a|OU:b|CN:c")]
    [InlineData(@"CN=a\,b,O=x", @"CN:a\,b|O:x")]
    [InlineData("plain", ":plain")]
    [InlineData("", "")]
    public void DistinguishedNameIsSplitIntoPairs(string dn, string expected)
    {
        var pairs = DistinguishedNameParsing.ParseDistinguishedName(dn).Select(p => $"{p.Key}:{p.Value}");

        Assert.Equal(expected, string.Join("|", pairs));
    }

    [Fact]
    public void GetCnsKeepsOnlyCnValuesInOrder()
    {
        // OU and lowercase "cn" entries are skipped; the CN values come back in their original
        // order.
        Assert.Equal(["a", "c"], DistinguishedNameParsing.GetCns("CN=a,OU=b,cn=x,CN=c"));
    }

    [Fact]
    public void CreateDirectoryReplacesFileAndLinkWithoutTouchingTarget()
    {
        var filePath = Path.Combine(_dir, "was-file");
        File.WriteAllText(filePath, "x");
        // A plain file at the path is replaced by a directory.
        Filesystem.CreateDirectory(filePath);
        Assert.True(Directory.Exists(filePath));

        var target = Path.Combine(_dir, "target");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "keep.txt"), "keep");
        var link = Path.Combine(_dir, "link");
        Directory.CreateSymbolicLink(link, target);
        Assert.True(Filesystem.IsLink(link));

        // A symlink to a directory is replaced by a real, empty directory, while the link's target
        // and its file stay intact.
        Filesystem.CreateDirectory(link);

        Assert.False(Filesystem.IsLink(link));
        Assert.Empty(Directory.GetFiles(link));
        Assert.True(File.Exists(Path.Combine(target, "keep.txt")));
    }

    [Fact]
    public void CopyFilesCopiesTreeAndOverwrites()
    {
        var source = Path.Combine(_dir, "src");
        var target = Path.Combine(_dir, "dst");
        Directory.CreateDirectory(Path.Combine(source, "sub"));
        File.WriteAllText(Path.Combine(source, "a.txt"), "new");
        File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "a.txt"), "old");

        // The existing a.txt is overwritten and the subdirectory is recreated under the target.
        Filesystem.CopyFiles(source, target);

        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "a.txt")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
        Assert.True(Filesystem.RemoveFolder(source));
        Assert.False(Directory.Exists(source));
    }

    [Fact]
    public void ZipOfPathsTakesFilesAndTopLevelOfDirectories()
    {
        var logs = Path.Combine(_dir, "logs");
        Directory.CreateDirectory(Path.Combine(logs, "nested"));
        File.WriteAllText(Path.Combine(logs, "app.log"), "line");
        File.WriteAllText(Path.Combine(logs, "nested", "skip.log"), "x");
        var single = Path.Combine(_dir, "info.txt");
        File.WriteAllText(single, "info");

        // Each tuple maps a source path to an entry prefix. A directory contributes only its
        // top-level files, so nested/skip.log is left out, and the missing path is ignored.
        var zipPath = Filesystem.CreateTempZipFromPaths(
            [(logs, "application"), (single, "extra"), (Path.Combine(_dir, "missing"), "none")]);
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            // Entries are sorted first because their order is not what is being checked.
            Assert.Equal(["application/app.log", "extra/info.txt"], zip.Entries.Select(e => e.FullName).Order());
        }
        finally
        {
            File.Delete(zipPath);
        }
    }

    [Fact]
    public void GetMaxVersionInDirsComparesNumerically()
    {
        // These directories are never created; the choice works on the names.
        var dirs = new[] { "1.9", "1.10", "abc", "1.2.3" }.Select(n => new DirectoryInfo(Path.Combine(_dir, n)));

        // "1.10" beats "1.9" numerically, "1.2.3" ranks lower, and "abc" is ignored.
        Assert.Equal("1.10", Filesystem.GetMaxVersionInDirs(dirs).Name);
        // With no name that parses as a version, the result is null.
        Assert.Null(Filesystem.GetMaxVersionInDirs([new DirectoryInfo("abc")]));
    }

    [Fact]
    public void RunProcessAndGetOutputReturnsTrimmedStdoutOrNullOnTimeout()
    {
        // Standard error is dropped, and the output's two lines are joined with
        // Environment.NewLine and trimmed.
        Assert.Equal($"a{Environment.NewLine}b", ProcessExecution.RunProcessAndGetOutput("/bin/sh", "-c \"echo a; echo err 1>&2; echo b\""));
        // Returns null when the 200 timeout passes before the process ends.
        Assert.Null(ProcessExecution.RunProcessAndGetOutput("sleep", "10", timeout: 200));
    }

    [Fact]
    public void RandomizeKeepsTheSameItems()
    {
        var items = Enumerable.Range(0, 100).ToArray();

        Randomizer.Randomize(items);

        // A shuffle of 100 items keeps the original order with odds of 1 in 100!, so NotEqual is
        // in practice deterministic; sorting then shows the result holds the same items.
        Assert.NotEqual(Enumerable.Range(0, 100), items);
        Assert.Equal(Enumerable.Range(0, 100), items.Order());
        // An empty array must not throw.
        Randomizer.Randomize(Array.Empty<int>());
    }

    /// <summary>
    /// Red is written as "dark-red", while Blue keeps its own name.
    /// </summary>
    [JsonConverter(typeof(JsonEnumMemberJsonConverter<Color>))]
    public enum Color
    {
        [JsonPropertyName("dark-red")] Red,
        Blue
    }

    /// <summary>
    /// An undefined value such as 7 is written as its number in quotes.
    /// </summary>
    [Theory]
    [InlineData(Color.Red, "\"dark-red\"")]
    [InlineData(Color.Blue, "\"Blue\"")]
    [InlineData((Color)7, "\"7\"")]
    public void EnumConverterWritesJsonPropertyName(Color color, string json)
    {
        Assert.Equal(json, color.ToJson());
    }

    /// <summary>
    /// Reading ignores case.
    /// </summary>
    [Theory]
    [InlineData("\"DARK-RED\"", Color.Red)]
    [InlineData("\"blue\"", Color.Blue)]
    public void EnumConverterReadsIgnoringCase(string json, Color expected)
    {
        Assert.Equal(expected, Serializer.ToObject<Color>(json));
    }

    /// <summary>
    /// "Red" is rejected because that member's name is replaced by "dark-red". "7" is rejected even
    /// though it is what (Color)7 writes, and null and bare numbers are rejected too.
    /// </summary>
    [Theory]
    [InlineData("\"Red\"")]
    [InlineData("\"7\"")]
    [InlineData("null")]
    [InlineData("1")]
    public void EnumConverterRejectsUnknownValues(string json)
    {
        Assert.Throws<JsonException>(() => Serializer.ToObject<Color>(json));
    }
}
