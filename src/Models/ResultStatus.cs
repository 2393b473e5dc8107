namespace TorriBex.Models;

/// <summary>
/// Low and High mark values past the tolerance; NaN reads as Normal.
/// </summary>
public enum ResultStatus
{
    Normal,
    Low,
    High
}
