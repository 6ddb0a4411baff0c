/// <summary>
/// Numeric values are fixed; None is 0 and the default.
/// </summary>
public enum GdiSelection : int
{
    None = 0,
    MSFS2020 = 1,
    MSFS2024 = 2,
}
