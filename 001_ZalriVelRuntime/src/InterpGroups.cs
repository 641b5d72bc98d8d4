namespace ZalriVel.Runtime;

/// <summary>
///     The identity of what is being drawn.
///     Geometry is captured in batches, and most games draw the same model many times,
///     once per part. Without an identity the renderer can only merge what came out
///     of one call, so most of a scene is never merged with its own later copies.
///     A group is one object. Most objects are a single call, and for those <see cref="Push(uint)">Push</see>
///     is all the game does, the part defaulting to zero. An object drawn in parts pushes
///     the object first and then says which part each call is.
/// </summary>
public static class InterpGroups
{
    /// <summary>
    ///     Begin an object which is drawn in more than one call.
    ///     The game says what the object is rather than where it is in memory, so that
    ///     two different objects which happen to occupy the same memory one after the
    ///     other can never be judged the same group.
    /// </summary>
    public static void Push(uint id)
    {
        Gte.PushGroup(id, false);
    }

    /// <summary>Begin one part of an object which is drawn in more than one call.</summary>
    public static void Push(uint id, uint part)
    {
        // Combine(id, 0) is generally not id, so Push(id) and Push(id, 0) are not the same
        // identity.
        Gte.PushGroup(Combine(id, part), false);
    }

    /// <summary>
    ///     Stop judging whether what is drawn here is the same.
    ///     For geometry which cannot be compared, such as the renderer's own 2D overlay,
    ///     which contains strings drawn at different scales and so different bytes even
    ///     when nothing has moved. Those windows are identity kept by where the game
    ///     put them, not by what they drew.
    /// </summary>
    public static void PushIgnore()
    {
        // Zero is passed only to fill the id. The flag is what makes the group ignored.
        Gte.PushGroup(0, true);
    }

    /// <summary>Start the next part of the object being drawn, without a matching pop.</summary>
    public static void Part(uint part)
    {
        // Changes the part of the group already pushed instead of pushing another, which is why no
        // Pop follows.
        Gte.SetGroupPart(part);
    }

    /// <summary>
    /// Every Push and PushIgnore takes exactly one Pop, in reverse order.
    /// </summary>
    public static void Pop()
    {
        Gte.PopGroup();
    }

    /// <summary>
    ///     Join an object's id to a part.
    ///     Exposed so a game's shader can compute the same identity the renderer does, which is
    ///     what lets it store one value per object rather than one per part.
    /// </summary>
    public static uint Combine(uint id, uint part)
    {
        // Multiply the id so it spreads over the whole word, since parts are few and
        // would otherwise sit in the low bits, then fold the part in.
        uint combined = id * 0x9E3779B1;
        // Wrapping uint arithmetic is relied on here, so this must not run in a checked context.
        // Even id 0 with part 0 gives 0x7F4A7C15 rather than 0.
        combined ^= part + 0x7F4A7C15 + (combined << 6) + (combined >> 2);

        return combined;
    }
}
