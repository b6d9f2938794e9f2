/*
 * Runs the host under mono in a fresh temporary folder and checks that each listed class gets a
 * proxy library named after its key, compiled from the template. It also checks that the four
 * entries print in order, and when the proxy is reused or rebuilt. NewHostFolder prepares the
 * folder, RunHost returns the exit code with all output, and Entries and Lines build the line
 * arrays the tests compare.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class ProxyTests
{
    public static IEnumerable<object[]> Classes = new[]
    {
        new object[] { "Baraj", "f8d59bbf99554c49a1a49c2d4ce37f37" },
        new object[] { "Zid_Sprijin_Umplutura", "758aa97846bb4a419b025a10f70eabb1" },
        new object[] { "Trotuar_Bm_BM_Variabil", "938d38121974494792dbe16df58abf22" },
        new object[] { "Zid_de_Gabione_V2", "1d3ed628433d4a6ea014ba84451de2d9" },
        new object[] { "Cheu_Portuar", "6653f4ef81044cb3b0158b23300252b4" },
        new object[] { "Tip_Banda_Complexa_Acostament", "bb0a3179e6124fecac693bd1421316b8" },
        new object[] { "Tunel_Strada_2", "3316b45d7efc41298f7385bd84b41af2" },
        new object[] { "Zid_de_Gabion_V1", "dd96717fbe4e4ebca5e8bcb58ed0d70e" },
    };

    // A static constructor runs once a process, so each case gets its own folder and process.
    static string NewHostFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The host loads Subassembly.dll from its own folder, so these files must sit together.
        foreach (string file in new[] { "Host.exe", "Subassembly.dll", "ProxyDllTemplate.tpl" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
        return folder;
    }

    static (int exitCode, string output) RunHost(string folder, string name)
    {
        var start = new ProcessStartInfo("mono", "Host.exe " + name)
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using (Process host = Process.Start(start))
        {
            // Standard error is drained asynchronously while standard output is read, so the host
            // cannot stall on a full error pipe while the test waits on output.
            var error = host.StandardError.ReadToEndAsync();
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            // Error text is appended so assertion messages and the compile-failure regex see both
            // streams.
            return (host.ExitCode, output + error.Result);
        }
    }

    static string[] Entries(string name, string key) =>
        new[] { "GetInputParameters", "GetOutputParameters", "GetLogicalNames", "Draw" }
            .Select(entry => $"{name} {key} 13.4.38.0 {entry}").ToArray();

    /// <summary>
    /// Strips a trailing carriage return so either line ending compares equal; blank lines are
    /// dropped.
    /// </summary>
    static string[] Lines(string output) =>
        output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.TrimEnd('\r')).ToArray();

    [Theory]
    [MemberData(nameof(Classes))]
    public void Compiles_proxy_and_forwards_the_four_entries(string name, string key)
    {
        string folder = NewHostFolder();
        var (exitCode, output) = RunHost(folder, name);
        Assert.True(exitCode == 0, output);
        Assert.True(File.Exists(Path.Combine(folder, key + "_Proxy.dll")));
        Assert.Equal(Entries(name, key), Lines(output));
    }

    [Fact]
    public void Proxy_is_rebuilt_only_when_the_template_is_newer()
    {
        string folder = NewHostFolder();
        string proxy = Path.Combine(folder, "f8d59bbf99554c49a1a49c2d4ce37f37_Proxy.dll");
        string template = Path.Combine(folder, "ProxyDllTemplate.tpl");
        Assert.Equal(0, RunHost(folder, "Baraj").exitCode);
        // With written at 09:00, the template is set to 08:59, so it is older and the proxy must
        // keep its time. Later the template goes to 09:01, and a rebuild stamps the proxy near
        // 10:00, which is past 09:01.
        DateTime written = DateTime.Now.AddHours(-1);
        File.SetLastWriteTime(proxy, written);
        File.SetLastWriteTime(template, written.AddMinutes(-1));

        Assert.Equal(0, RunHost(folder, "Baraj").exitCode);
        Assert.Equal(written, File.GetLastWriteTime(proxy));

        File.SetLastWriteTime(template, written.AddMinutes(1));
        Assert.Equal(0, RunHost(folder, "Baraj").exitCode);
        Assert.True(File.GetLastWriteTime(proxy) > written.AddMinutes(1));
    }

    [Theory]
    [MemberData(nameof(Classes))]
    public void Existing_proxy_is_loaded_when_the_template_is_absent(string name, string key)
    {
        string folder = NewHostFolder();
        Assert.Equal(0, RunHost(folder, name).exitCode);
        // Only the first run's proxy remains, so the second run must load it.
        File.Delete(Path.Combine(folder, "ProxyDllTemplate.tpl"));

        var (exitCode, output) = RunHost(folder, name);
        Assert.True(exitCode == 0, output);
        Assert.Equal(Entries(name, key), Lines(output));
    }

    [Theory]
    [MemberData(nameof(Classes))]
    public void Template_that_does_not_compile_is_refused_with_the_compiler_errors(string name, string key)
    {
        string folder = NewHostFolder();
        // The class body { int } is not valid C#, so compilation must fail.
        File.WriteAllText(Path.Combine(folder, "ProxyDllTemplate.tpl"), "public class %SubassemblyClassName_Proxy% { int }");

        var (exitCode, output) = RunHost(folder, name);
        Assert.NotEqual(0, exitCode);
        // After optional whitespace, including line breaks, at least one error code of the form CS
        // plus four digits must follow the message.
        Assert.Matches(@"Failed to compile assembly from source!\s*.*error CS\d{4}", output);
        // A failed compile must leave no proxy file in the folder.
        Assert.False(File.Exists(Path.Combine(folder, key + "_Proxy.dll")));
    }
}
