using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit.Sdk;

namespace BleFtmsTester.Tests;

/// <summary>
/// The built program, started as a user starts it, with the simulated devices that BLE_STUB_DEVICES
/// names; its standard output is read line by line. Every wait ends after WaitLimit.
/// </summary>
internal sealed class ProgramRun : IDisposable
{
    private static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(20);
    private readonly Process process;
    private readonly List<string> lines = new();
    private bool outputClosed;
    /// <summary>
    /// WaitFor searches from here, so each wait finds a line after the one the last wait found.
    /// </summary>
    private int position;

    /// <summary>
    /// Null devices leaves BLE_STUB_DEVICES unset: all three are in range.
    /// </summary>
    public ProgramRun(string? devices, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BleFtmsTester.dll"));
        foreach (string argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }
        start.Environment.Remove("BLE_STUB_DEVICES");
        if (devices is not null)
        {
            start.Environment["BLE_STUB_DEVICES"] = devices;
        }

        process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, e) =>
        {
            lock (lines)
            {
                if (e.Data is null)
                {
                    outputClosed = true;
                }
                else
                {
                    lines.Add(e.Data);
                }
                Monitor.PulseAll(lines);
            }
        };
        process.Start();
        process.BeginOutputReadLine();
    }

    public IReadOnlyList<string> Lines
    {
        get
        {
            lock (lines)
            {
                return lines.ToList();
            }
        }
    }

    /// <summary>
    /// Waits for the next line that matches the pattern and returns the match.
    /// </summary>
    public Match WaitFor(string pattern)
    {
        var regex = new Regex(pattern);
        DateTime deadline = DateTime.UtcNow + WaitLimit;
        lock (lines)
        {
            while (true)
            {
                while (position < lines.Count)
                {
                    Match match = regex.Match(lines[position++]);
                    if (match.Success)
                    {
                        return match;
                    }
                }
                TimeSpan left = deadline - DateTime.UtcNow;
                if (outputClosed || left <= TimeSpan.Zero)
                {
                    throw new XunitException($"No line matched '{pattern}'. Output:\n" + string.Join("\n", lines));
                }
                Monitor.Wait(lines, left);
            }
        }
    }

    public void Send(string line) => process.StandardInput.WriteLine(line);

    /// <summary>
    /// Ctrl+C, as SIGINT.
    /// </summary>
    public void Interrupt() => Assert.Equal(0, kill(process.Id, 2));

    /// <summary>
    /// Ends the standard input and returns the exit code.
    /// </summary>
    public int Finish()
    {
        process.StandardInput.Close();
        if (!process.WaitForExit(WaitLimit))
        {
            throw new XunitException("The program did not end. Output:\n" + string.Join("\n", Lines));
        }
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill(true);
        }
        process.Dispose();
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);
}
