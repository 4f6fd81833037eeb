/*
 * Tests IniOperations on files in a fresh temporary folder for each test. xUnit builds one
 * instance per test, and Dispose deletes the folder with its contents.
 */
using System;
using System.IO;
using officeai_server_app;
using Serilog.Core;
using Xunit;

public class IniOperationsTests : IDisposable
{
    private readonly string _Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public void Dispose()
    {
        if (Directory.Exists(_Dir))
            Directory.Delete(_Dir, true);
    }

    [Fact]
    public void SavedSettingsAreReadOnNextStart()
    {
        // The config subfolder does not exist yet, so the first write must create it.
        var path = Path.Combine(_Dir, "config", "server.ini");
        var ini = new IniOperations(path, Logger.None);
        ini.WriteString("general", "server_address", "http://127.0.0.1:11535");
        ini.WriteBool("general", "ollama_enabled", false);

        // A new instance reads from disk, showing that the saved values come from the file itself.
        var next = new IniOperations(path, Logger.None);
        Assert.Equal("http://127.0.0.1:11535", next.ReadString("general", "server_address", ""));
        Assert.False(next.ReadBool("general", "ollama_enabled", true));
    }

    [Fact]
    public void MissingFileKeyOrBoolGivesDefault()
    {
        var path = Path.Combine(_Dir, "server.ini");
        var ini = new IniOperations(path, Logger.None);
        Assert.Equal("http://127.0.0.1:11434", ini.ReadString("general", "ollama_address", "http://127.0.0.1:11434"));
        Assert.True(ini.ReadBool("general", "ollama_enabled", true));

        Directory.CreateDirectory(_Dir);
        // 'yes' is not a bool to bool.TryParse, so the default comes back. The file has no
        // server_address key either.
        File.WriteAllText(path, "[general]\nauto_start=yes\n");
        Assert.True(ini.ReadBool("general", "auto_start", true));
        Assert.Equal("none", ini.ReadString("general", "server_address", "none"));
    }

    [Fact]
    public void RewritingAKeyKeepsTheOtherLines()
    {
        Directory.CreateDirectory(_Dir);
        var path = Path.Combine(_Dir, "server.ini");
        // Sets up a comment before any section, a blank separator, and a second section with the
        // same key name. Only the auto_start under [general] may change.
        File.WriteAllText(path, "; comment\n[general]\nserver_address=http://127.0.0.1:11535\nauto_start=false\n\n[other]\nauto_start=true\n");
        var ini = new IniOperations(path, Logger.None);

        ini.WriteBool("general", "auto_start", true);
        ini.WriteString("general", "ollama_address", "http://127.0.0.1:11434");

        // The new key lands after auto_start and above the blank line, because sectionEnd stops at
        // the last non-blank line of the section.
        Assert.Equal(new[] { "; comment", "[general]", "server_address=http://127.0.0.1:11535", "auto_start=true",
            "ollama_address=http://127.0.0.1:11434", "", "[other]", "auto_start=true" }, File.ReadAllLines(path));
    }

    [Fact]
    public void WriteErrorIsNotThrown()
    {
        Directory.CreateDirectory(_Dir);
        var blocker = Path.Combine(_Dir, "config");
        // A plain file named config sits where the folder must go, so creating the folder fails.
        // The test passes only if WriteString swallows that error.
        File.WriteAllText(blocker, "");
        var ini = new IniOperations(Path.Combine(blocker, "server.ini"), Logger.None);

        ini.WriteString("general", "server_address", "http://127.0.0.1:11535");
        Assert.False(File.Exists(Path.Combine(blocker, "server.ini")));
    }
}
