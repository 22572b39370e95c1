namespace DistractionGrenade;

/// <summary>Holds a value that is set once, when the holder is constructed.</summary>
internal sealed class Fixed<T>(T value)
{
    /// <summary>
    /// Readonly stops reassignment only. A reference-type value can still be changed through it.
    /// </summary>
    public readonly T Value = value;
}
