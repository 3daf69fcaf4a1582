/*
 * Runs the built console program through mono end to end and checks its exit code and printed text
 * for each set of arguments and environment variables. Each test calls Run. Run makes a new temp
 * folder and copies FwUpdateCmd, rw and AR.bin into it. It puts the stubs folder first on PATH,
 * points MONO_REGISTRY_PATH at the registry under it, and then applies the variables that test
 * passes. Some tests then read files left in the returned folder, such as memory.txt or
 * FwUpdateCmd.pid.
 */
using System.Diagnostics;
using Xunit;

namespace AR_Update_Console.Tests;

// Runs the built tool under mono as a user would, stubs/ on PATH, in a fresh folder holding copies
// of the stand-ins that it runs from its own folder.
public class ToolTests
{
    static readonly string Stubs = FromRoot("stubs");
    static readonly string Registry = Path.Combine(Stubs, "registry");

    /// <summary>
    /// Walks up from the test binary's folder to the first ancestor that contains a stubs
    /// directory, then joins path to that ancestor, so paths resolve however deep the build output
    /// sits.
    /// </summary>
    static string FromRoot(string path)
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs")))
            dir = Path.GetDirectoryName(dir)!;
        return Path.Combine(dir, path);
    }

    static (int Code, string Output, string Folder) Run(string args, params (string Name, string Value)[] env)
    {
        // A fresh folder per run keeps files left by one run, such as FwUpdateCmd.pid, out of
        // other tests; the folder is returned and not deleted.
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var name in new[] { "FwUpdateCmd", "rw", "AR.bin" })
            File.Copy(Path.Combine(Stubs, name), Path.Combine(folder, name));
        var start = new ProcessStartInfo("mono", $"\"{FromRoot("src/bin/Debug/net48/AR_Update_Console.exe")}\" {args}")
        {
            WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardInput = true
        };
        // The ':' separator is the Unix one, and putting stubs first makes its programs win over
        // same-named ones later on PATH.
        start.Environment["PATH"] = Stubs + ":" + start.Environment["PATH"];
        start.Environment["MONO_REGISTRY_PATH"] = Registry;
        // These are applied after the defaults, so a test can replace MONO_REGISTRY_PATH, as
        // OtherWindowsIsRefused does.
        foreach (var (name, value) in env)
            start.Environment[name] = value;
        using var tool = Process.Start(start)!;
        // Closing stdin at once means any read of input by the tool gets end of stream instead of
        // waiting.
        tool.StandardInput.Close();
        // Reading all output before WaitForExit keeps the child from blocking on a full pipe,
        // which the TBT_PROGRESS_LINES case of 10000 lines relies on.
        var output = tool.StandardOutput.ReadToEnd();
        tool.WaitForExit();
        return (tool.ExitCode, output, folder);
    }

    /// <summary>
    /// Covers no arguments, a non-numeric NvmVersion and a file name with an ampersand; each is
    /// expected to give exit code 1 and the usage text.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("8269103c 2x AR.bin")]
    [InlineData("8269103c 21 A&B.bin")]
    public void BadArgumentsShowUsage(string args)
    {
        var (code, output, _) = Run(args);
        Assert.Equal(1, code);
        Assert.Contains("Thunderbolt firmware flash tool Ver. 1.0.0.0", output);
        Assert.Contains(" Usage:AR_Update_Console.exe [SSID] [NvmVersion] [ROM file name]", output);
    }

    [Fact]
    public void UnknownModelIsRefused()
    {
        var (code, output, _) = Run("8269103d 21 AR.bin");
        Assert.Equal(10, code);
        Assert.Contains("FW is not supported on the computer", output);
    }

    [Fact]
    public void OtherWindowsIsRefused()
    {
        var registry = Directory.CreateTempSubdirectory().FullName;
        var key = Directory.CreateDirectory(Path.Combine(registry, "LocalMachine/software/microsoft/windows nt/currentversion"));
        File.WriteAllText(Path.Combine(key.FullName, "values.xml"),
            "<values><value name=\"ProductName\" type=\"string\">Windows 7 Professional</value></values>");
        var (code, output, _) = Run("8269103c 21 AR.bin", ("MONO_REGISTRY_PATH", registry));
        Assert.Equal(11, code);
        Assert.Contains("FW is not supported on this OS", output);
    }

    [Fact]
    public void SameWholeVersionIsUpToDate()
    {
        // The argument 20 is set against a reported 20.50 and expected to count as up to date; no
        // FwUpdateCmd.pid appearing shows the updater never ran.
        var (code, output, folder) = Run("8269103c 20 AR.bin", ("TBT_NVM_VERSION", "20.50"));
        Assert.Equal(12, code);
        Assert.Contains("NVM is up to date and no need to update", output);
        Assert.False(File.Exists(Path.Combine(folder, "FwUpdateCmd.pid")));
    }

    // Also with a culture whose decimal separator is a comma, and with more updater output than a
    // pipe holds.
    [Theory]
    [InlineData("LC_ALL", "C")]
    [InlineData("LC_ALL", "de_DE.UTF-8")]
    [InlineData("TBT_PROGRESS_LINES", "10000")]
    public void NewerImageFlashes(string name, string value)
    {
        var (code, output, folder) = Run("8269103c 21 AR.bin", (name, value));
        Assert.Equal(0, code);
        // The power-on wait message must be printed before the update begins.
        Assert.True(output.IndexOf("Please wait 15 seconds for TBT_force_power_ON.") < output.IndexOf("Update FW Please Wait..."));
        Assert.Contains("IIIIIIIIIIIII(52%)", output);
        Assert.EndsWith("Update FW Complete!!\n=========================\nIIIIIIIIIIIIIIIIIIIIIIIII(100%)\n=========================\n", output);
        // memory.txt in the run folder must hold exactly this one line.
        Assert.Equal("0xfdae06e8 1\n", File.ReadAllText(Path.Combine(folder, "memory.txt")));
    }

    [Fact]
    public void UpdaterFailureCodeIsPassedOut()
    {
        // With a missing image, the updater's own exit code 7 is expected to come out of the tool
        // unchanged.
        var (code, output, _) = Run("8269103c 21 Missing.bin");
        Assert.Equal(7, code);
        Assert.DoesNotContain("Update FW Complete!!", output);
    }

    [Theory]
    [InlineData("TBT_CONTROLLER", "", "Error: no Thunderbolt controller found")]
    [InlineData("TBT_NVM_VERSION", "unknown", "Input string was not in a correct format.")]
    public void ControllerErrorsGiveCode2(string name, string value, string message)
    {
        var (code, output, _) = Run("8269103c 21 AR.bin", (name, value));
        Assert.Equal(2, code);
        Assert.Contains(message, output);
    }

    [Fact]
    public void HungUpdaterIsEndedWithCode13()
    {
        // TBT_FLASH_SECONDS of 400 keeps the updater busy long enough that the tool gives up and
        // returns 13.
        var (code, output, folder) = Run("8269103c 21 AR.bin", ("TBT_FLASH_SECONDS", "400"));
        Assert.Equal(13, code);
        Assert.Contains("Installation Fail with errorcode 13", output);
        // The pid file gives the updater's process id; its /proc stat shows state Z once it is a
        // zombie, and reading fails once the process is reaped.
        var stat = "/proc/" + File.ReadAllText(Path.Combine(folder, "FwUpdateCmd.pid")).Trim() + "/stat";
        bool Ended()
        {
            try { return File.ReadAllText(stat).Contains(") Z"); }
            catch (IOException) { return true; }
        }
        // Polls up to 50 times at 100 ms, about five seconds, for the updater to end.
        for (var i = 0; i < 50 && !Ended(); i++)
            Thread.Sleep(100);
        Assert.True(Ended(), "the updater still runs");
    }
}
