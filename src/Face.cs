namespace DistractionGrenade;

/// <summary>One of the six faces of a box.</summary>
internal enum Face
{
    /// <summary>
    /// Members use implicit values in declaration order, Front 0 through Bottom 5.
    /// </summary>
    Front,

    Back,

    Left,

    Right,

    Top,

    Bottom,
}
