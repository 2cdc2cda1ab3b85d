/*
 * Runs the program with only the simulated strap in range, checks it is found and subscribed, that
 * two pulses match their raw bytes and differ, and that "q" exits with code 0.
 */
namespace BleFtmsTester.Tests;

public class HeartRateTests
{
    [Fact]
    public void StrapAloneIsFoundAndItsPulseShown()
    {
        using var run = new ProgramRun("hr");
        run.WaitFor(@"^Pulsmesser-Gerät gefunden: Sim HR Strap \(Adresse C8FD19E2A407");
        run.WaitFor(@"^Heart Rate Measurement abonniert \(Notify\)\.$");
        const string Measurement = @"\[Heart Rate\] Puls=\s*(\d+) bpm  Sensorkontakt=True  \(06 ([0-9A-F]{2})\)";
        var first = run.WaitFor(Measurement);
        var second = run.WaitFor(Measurement);
        foreach (var measurement in new[] { first, second })
        {
            // Group 2 is the raw rate byte in hex, so pulse 118 must show byte 76.
            Assert.Equal(Convert.ToInt32(measurement.Groups[2].Value, 16), int.Parse(measurement.Groups[1].Value));
        }
        // The strap sends 118 plus its count modulo 12, so consecutive measurements differ.
        Assert.NotEqual(first.Groups[1].Value, second.Groups[1].Value);
        run.Send("q");
        run.WaitFor("Beende...");
        Assert.Equal(0, run.Finish());
    }
}
