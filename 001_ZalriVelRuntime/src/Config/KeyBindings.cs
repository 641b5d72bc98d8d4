namespace ZalriVel.Runtime.Config;

/// <summary>The keyboard key bound to each console button, by its key name.</summary>
public sealed class KeyBindings
{
    public string Cross { get; set; } = "X";
    public string Circle { get; set; } = "C";
    public string Square { get; set; } = "Z";
    public string Triangle { get; set; } = "S";
    public string L1 { get; set; } = "Q";
    public string R1 { get; set; } = "E";
    public string Start { get; set; } = "Enter";
    public string Select { get; set; } = "Backspace";

    public KeyBindings Copy() => (KeyBindings)MemberwiseClone();
}
