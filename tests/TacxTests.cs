/*
 * Drives --tacx against the simulated Tacx trainer, whose FE-C pages arrive as ANT-style frames on
 * FEC2. Each frame is 13 bytes: sync A4, length 09, type 4E for received pages or 4F for sent
 * commands, channel 05, eight payload bytes starting with the page number, then the XOR of the
 * first twelve bytes. Tests type console input and check the bytes sent, the trainer's answer and
 * the decoded pages.
 */
namespace BleFtmsTester.Tests;

/// <summary>
/// --tacx with the simulated Tacx trainer's address, as --alle lists it.
/// </summary>
public class TacxTests
{
    [Fact]
    public void SessionShowsPagesAndSetsTargetPower()
    {
        using var run = new ProgramRun(null, "--tacx", "E8A1B2C3D4E5");
        run.WaitFor("^Verbunden mit 'Tacx Sim Trainer'.$");
        run.WaitFor("Rahmen von FEC2: A4 09 4E 05 ");
        run.WaitFor(@"^FE-C: Seite 0x10: Typ 25 ");
        run.WaitFor(@"Seite 0x10: Typ 25 .* Geschwindigkeit [\d.,]+ km/h  Puls -  FE-Zustand 3  \|  Seite 0x19: Leistung 0 W  Trittfrequenz \d+ rpm");
        run.Send("200");
        // 200 W goes out as 800 quarter-watts, 0x0320, low byte first as 20 03; the XOR of the
        // first twelve bytes gives 0A.
        run.WaitFor(@"Gesendet: Zielleistung 200 W \(A4 09 4F 05 31 FF FF FF FF FF 20 03 0A\) -> Success");
        run.WaitFor(@"\[Befehlsstatus\] Befehl 0x31  Folge 0  Status Pass");
        run.WaitFor("Seite 0x19: Leistung 200 W");
        run.Send("q");
        // Leaving with q first sends basic resistance 0 %, page 0x30, before the session ends.
        run.WaitFor(@"Gesendet: Basis-Widerstand 0 % \(Ende\) \(A4 09 4F 05 30 FF FF FF FF FF FF 00 D7\) -> Success");
        run.WaitFor("Beende...");
        Assert.Equal(0, run.Finish());
    }

    [Fact]
    public void SplitFramesArriveWholeAndCommandStatusFollowsTheCommands()
    {
        using var run = new ProgramRun("tacx", "--tacx", "E8-A1-B2-C3-D4-E5");
        // The program logs the first six frames; among them the trainer split at least one across two
        // notifications.
        var frames = Enumerable.Range(0, 6)
            .Select(_ => Convert.FromHexString(run.WaitFor("Rahmen von FEC2: ([0-9A-F ]+)$").Groups[1].Value.Replace(" ", "")))
            .ToList();
        // Each frame must be whole and end in its XOR checksum, which a wrong join of split
        // notifications would break.
        Assert.All(frames, frame =>
        {
            Assert.Equal(13, frame.Length);
            Assert.Equal(frame[..12].Aggregate((a, b) => (byte)(a ^ b)), frame[12]);
        });
        // A frame lost while reassembling would break the alternation of the two pages.
        Assert.All(frames.Zip(frames.Skip(1)), pair => Assert.NotEqual(pair.First[4], pair.Second[4]));

        run.Send("status");
        // Before any command, the status reports command 0xFF, sequence 255 and Uninitialized.
        run.WaitFor(@"\[Befehlsstatus\] Befehl 0xFF  Folge 255  Status Uninitialized");
        run.Send("2000");
        // 2000 lies outside 0-1000, so the prompt refuses it and sends nothing.
        run.WaitFor(@"Ungültige Eingabe\. Zahl 0-1000 \(Watt\), 'frei', 'status' oder 'q'\.");
        run.Send("frei");
        run.WaitFor(@"Gesendet: Basis-Widerstand 0 % \(A4 09 4F 05 30 FF FF FF FF FF FF 00 D7\) -> Success");
        run.Send("status");
        run.WaitFor(@"\[Befehlsstatus\] Befehl 0x30  Folge 0  Status Pass");
        Assert.Equal(0, run.Finish());
        Assert.DoesNotContain(run.Lines, line => line.Contains("Prüfsumme stimmt nicht") || line.Contains("kein Datenrahmen"));
    }
}
