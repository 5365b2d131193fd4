using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FehuRoads.Tests;

/// <summary>The example host in a process of its own, fed lines on its input, with what it prints collected.</summary>
sealed class HostProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public HostProcess(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
    }

    public static string NewConfig() => Directory.CreateTempSubdirectory("fehuroads").FullName;

    public string Output { get { lock (_output) return _output.ToString(); } }

    public int Port => int.Parse(Regex.Match(WaitFor("listening on"), @"127\.0\.0\.1:(\d+)").Groups[1].Value);

    /// <summary>Waits until the output from position on holds text; returns that output.</summary>
    public string WaitFor(string text, int from = 0)
    {
        for (var end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(50))
        {
            var output = Output.Substring(from);
            if (output.Contains(text)) return output;
        }
        throw new Xunit.Sdk.XunitException($"no '{text}' in:\n{Output}");
    }

    /// <summary>Sends a line and waits for text in what is printed after it.</summary>
    public string Ask(string line, string text)
    {
        var from = Output.Length;
        _process.StandardInput.WriteLine(line);
        return WaitFor(text, from);
    }

    public void Dispose()
    {
        try { _process.StandardInput.WriteLine("quit"); } catch (IOException) { }
        if (!_process.WaitForExit(15000)) _process.Kill();
    }
}
