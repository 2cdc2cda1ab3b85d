/*
 * Runs the program without options, so that it picks the FTMS trainer among the simulated devices
 * and opens a session. Connect waits through discovery, the feature and power-range reads and
 * Request Control before any test types a command. Tests then match the control point replies,
 * printed as 80, the request opcode and a result code: 01 Success, 03 Invalid Parameter, 05
 * Control Not Permitted.
 */
namespace BleFtmsTester.Tests;

/// <summary>
/// Started without options, with all simulated devices in range: the trainer is taken.
/// </summary>
public class TrainerTests
{
    /// <summary>
    /// Returns the run still open; each caller disposes it through its own using.
    /// </summary>
    private static ProgramRun Connect()
    {
        var run = new ProgramRun(null);
        run.WaitFor(@"^FTMS-Gerät gefunden: Sim Smart Trainer \(Adresse DEA636F33D3B");
        run.WaitFor("Power Target Setting: JA");
        run.WaitFor("^Supported Power Range: Min=0 W, Max=2000 W, Increment=1 W");
        run.WaitFor(@"^Request Control: Success \(nach \d+ ms\)$");
        return run;
    }

    [Fact]
    public void SessionShowsDataAndTakesCommands()
    {
        using var run = Connect();
        // No target is set yet, so the first Indoor Bike Data line must show 0 W.
        run.WaitFor(@"\[Indoor Bike Data\] Speed=\s*[\d.,]+ km/h Cadence=\s*[\d.,]+ rpm Power=\s*0 W .*Elapsed=\s*\d+ s");
        run.Send("150");
        run.WaitFor(@"Antwort auf Opcode 0x05: Success  \(80 05 01\)");
        run.WaitFor(@"\[Indoor Bike Data\] .*Power=\s*150 W");
        run.Send("start");
        run.WaitFor(@"Antwort auf Opcode 0x07: Success");
        run.Send("pause");
        run.WaitFor(@"Antwort auf Opcode 0x08: Success");
        run.Send("q");
        run.WaitFor("Beende...");
        Assert.Equal(0, run.Finish());
    }

    [Fact]
    public void HandshakeProbeReportsEachStep()
    {
        using var run = Connect();
        run.Send("probe");
        run.WaitFor("Zielleistung von 50 W gesendet .* Enter = senden, 'n' = überspringen:");
        // An empty line is Enter and sends the 50 W target; the 'n' in the second round skips it
        // instead.
        run.Send("");
        run.WaitFor("===== Handshake-Probe ");
        run.WaitFor(@"^Request Control: Success \(nach \d+ ms\)$");
        run.WaitFor(@"^Start/Resume: Success \(nach \d+ ms\)$");
        run.WaitFor(@"^Set Target Power 50 W: Success \(nach \d+ ms\)$");
        run.WaitFor("===== Ende Handshake-Probe");

        run.Send("probe");
        run.WaitFor("'n' = überspringen:");
        run.Send("n");
        run.WaitFor("^Set Target Power 50 W: übersprungen$");
        Assert.Equal(0, run.Finish());
    }

    [Fact]
    public void RecoveryProbeFindsThatRequestControlRestoresControl()
    {
        using var run = Connect();
        run.Send("probe recovery");
        run.WaitFor(@"Fortfahren\? \(j = ja, sonst Abbruch\):");
        // Any answer other than j aborts the probe before it sends anything.
        run.Send("nein");
        run.WaitFor("Abgebrochen.$");

        run.Send("probe recovery");
        run.WaitFor(@"Fortfahren\?");
        run.Send("j");
        run.WaitFor("===== Recovery-Probe ");
        run.WaitFor("^Test-Zielleistung: 50 W$");
        run.WaitFor(@"^Ausgangslage: Set Target Power: Success \(nach \d+ ms\)$");
        run.WaitFor(@"^Stop: Success");
        // After Stop the trainer refuses Set Target Power with result 0x05 until Request Control
        // is sent again, which the conclusion line then reports.
        run.WaitFor(@"^Set Target Power nach Stop \(ohne Request Control\): Ablehnung: Control Not Permitted \(0x05, nach \d+ ms\)$");
        run.WaitFor(@"^Set Target Power nach Request Control allein: Success");
        run.WaitFor("^Fazit: Nach Control-Verlust genügt Request Control allein.$");
        Assert.Equal(0, run.Finish());
    }

    [Fact]
    public void IndoorBikeDataFieldsAreDecodedAndRejectedCommandsAnswered()
    {
        using var run = Connect();
        // The raw bytes at the end of the line are what the trainer sent: flags 0x0844, then speed,
        // cadence, power and elapsed time (FTMS flag bits 0 clear, 2, 6, 11).
        var data = run.WaitFor(@"\[Indoor Bike Data\] Speed=\s*(\S+ km/h) Cadence=\s*(\S+ rpm) Power=\s*(\S+ W) .*"
            + @"Elapsed=\s*(\S+ s) .*AvgSpeed=(\S+) .*\(44 08 (\w\w) (\w\w) (\w\w) (\w\w) (\w\w) (\w\w) (\w\w) (\w\w)\)$");
        // Field joins a byte pair low byte first: speed bytes E8 03 read as 0x03E8 = 1000, shown
        // as 10.00 km/h at 0.01 km/h per step.
        int Field(int group) => Convert.ToInt32(data.Groups[group + 1].Value + data.Groups[group].Value, 16);
        Assert.Equal($"{Field(6) * 0.01:F2} km/h", data.Groups[1].Value);
        Assert.Equal($"{Field(8) * 0.5:F1} rpm", data.Groups[2].Value);
        // Power is signed 16-bit, so bytes FF FF must print as -1 W.
        Assert.Equal($"{(short)Field(10)} W", data.Groups[3].Value);
        Assert.Equal($"{Field(12)} s", data.Groups[4].Value);
        // Flag bit 1, average speed, is clear in 0x0844, so that field prints as -.
        Assert.Equal("-", data.Groups[5].Value);

        run.Send("3000");
        // 3000 W lies above the 2000 W maximum read at connect, so the trainer answers Invalid
        // Parameter.
        run.WaitFor(@"Antwort auf Opcode 0x05: Invalid Parameter  \(80 05 03\)");
        run.Send("stop");
        run.WaitFor(@"Antwort auf Opcode 0x08: Success");
        run.Send("150");
        // After stop the same command is refused with Control Not Permitted.
        run.WaitFor(@"Antwort auf Opcode 0x05: Control Not Permitted  \(80 05 05\)");
        run.Send("schneller");
        run.WaitFor(@"Ungültige Eingabe\. Zahl \(Watt\), 'start', 'stop', 'pause', 'probe', 'probe recovery' oder 'q'\.");
        // The end of input ends the session as q does.
        Assert.Equal(0, run.Finish());
        Assert.Contains(run.Lines, line => line.EndsWith("Beende..."));
    }
}
