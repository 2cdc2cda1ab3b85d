/*
 * Runs the program with options that open no trainer session and checks its console output line by
 * line with regular expressions. Each test starts a ProgramRun, waits for the expected lines in
 * the order they must appear, then checks the exit code from Finish and, where needed, the
 * collected Lines. Every case here must end with exit code 0, the rejected addresses included.
 */
using System.Text.RegularExpressions;

namespace BleFtmsTester.Tests;

/// <summary>
/// The jobs that need no connection, or only a look at a device: help, version, --alle, --dienste.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// RSSI is left open as -\d+ because it changes between advertisements; address, name, service
    /// list and manufacturer IDs are fixed, so their brackets are escaped.
    /// </summary>
    private const string Trainer = @"BLE DEA636F33D3B 'Sim Smart Trainer' RSSI -\d+ Typ ConnectableUndirected Services \[0x1826\] Hersteller \[0xFFFF\]";
    private const string Strap = @"BLE C8FD19E2A407 'Sim HR Strap' RSSI -\d+ Typ ConnectableUndirected Services \[0x180D\] Hersteller \[\]";
    private const string Tacx = @"BLE E8A1B2C3D4E5 'Tacx Sim Trainer' RSSI -\d+ Typ ConnectableUndirected Services \[6e40fec1-b5a3-f393-e0a9-e50e24dcca9e\] Hersteller \[0xFFFF\]";

    [Fact]
    public void HelpPrintsUsageAndVersionPrintsVersion()
    {
        using var help = new ProgramRun(null, "--help");
        help.WaitFor("^Verwendung:");
        help.WaitFor(@"^  --tacx <Adresse>");
        Assert.Equal(0, help.Finish());

        using var version = new ProgramRun(null, "--version");
        Assert.Equal(0, version.Finish());
        // Assert.Single demands exactly one line from --version, and that line must be three
        // dot-separated numbers.
        Assert.Matches(@"^\d+\.\d+\.\d+$", Assert.Single(version.Lines));
    }

    [Fact]
    public void AllListsEachDeviceOnceUntilCtrlC()
    {
        using var run = new ProgramRun(null, "--alle");
        run.WaitFor(Tacx);
        // Several more rounds of advertisements, none of which may be logged again.
        Thread.Sleep(1000);
        run.Interrupt();
        run.WaitFor("^Suche abgebrochen.$");
        Assert.Equal(0, run.Finish());
        foreach (string device in new[] { Trainer, Strap, Tacx })
        {
            // Assert.Single with a predicate fails on zero or on two matching lines, so a device
            // logged again in a later round breaks the test.
            Assert.Single(run.Lines, line => Regex.IsMatch(line, device));
        }
    }

    [Fact]
    public void ServicesListsTheGattTable()
    {
        // The address comes with colons here and with hyphens below; both must reach the same
        // device as the plain form that --alle prints.
        using var trainer = new ProgramRun(null, "--dienste", "DE:A6:36:F3:3D:3B");
        trainer.WaitFor(@"^Dienst 0x1826 \(Fitness Machine \(FTMS\)\)$");
        trainer.WaitFor("^  Merkmal 0x2ACC  Eigenschaften: Read$");
        trainer.WaitFor("^  Merkmal 0x2AD2  Eigenschaften: Notify$");
        trainer.WaitFor("^  Merkmal 0x2AD8  Eigenschaften: Read$");
        trainer.WaitFor("^  Merkmal 0x2AD9  Eigenschaften: Write, Indicate$");
        trainer.WaitFor(@"^1 Dienste. FTMS \(0x1826\): vorhanden.$");
        Assert.Equal(0, trainer.Finish());

        using var tacx = new ProgramRun(null, "--dienste", "E8-A1-B2-C3-D4-E5");
        tacx.WaitFor("^Dienst 6e40fec1-b5a3-f393-e0a9-e50e24dcca9e$");
        tacx.WaitFor("^  Merkmal 6e40fec2-b5a3-f393-e0a9-e50e24dcca9e  Eigenschaften: Notify$");
        tacx.WaitFor("^  Merkmal 6e40fec3-b5a3-f393-e0a9-e50e24dcca9e  Eigenschaften: Write$");
        // The Tacx device offers only its own service, so FTMS is reported absent, yet the run
        // still ends with 0.
        tacx.WaitFor(@"^1 Dienste. FTMS \(0x1826\): nicht vorhanden.$");
        Assert.Equal(0, tacx.Finish());
    }

    [Fact]
    public void MissingOrNonHexAddressGetsTheUsageAtOnce()
    {
        foreach (string[] arguments in new[] { new[] { "--dienste" }, new[] { "--tacx", "Trainer" } })
        {
            using var run = new ProgramRun(null, arguments);
            run.WaitFor($"^{arguments[0]} braucht die Adresse des Geräts, zum Beispiel {arguments[0]} DEA636F33D3B");
            Assert.Equal(0, run.Finish());
            // The search message must not appear, so the address is checked before any scan
            // starts.
            Assert.DoesNotContain(run.Lines, line => line.Contains("Suche das Advertisement"));
        }
    }
}
