namespace ZalriVel.Runtime.Host;

/// <summary>
/// Menu navigation actions resolved from every press in the current input frame.
/// </summary>
public readonly record struct MenuPadState(bool Up, bool Down, bool Left,
    bool Right, bool Accept, bool Back, bool Alternate, bool Extra,
    bool LeftShoulder, bool RightShoulder, bool LeftStick, bool RightStick,
    bool Guide, float LeftX, float LeftY);
