// Stand-in for the Windows Runtime API Windows.Devices.Radios, for machines without Windows: only the
// members that src/Program.cs calls.
namespace Windows.Devices.Radios;

public enum RadioState
{
    Unknown,
    On,
    Off,
    Disabled
}

public sealed class Radio
{
    internal Radio(RadioState state)
    {
        State = state;
    }

    public RadioState State { get; }
}
