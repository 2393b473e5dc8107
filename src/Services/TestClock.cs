namespace TorriBex.Services;

/// <summary>
/// The clock the licence code reads: always the real UTC time; nothing can set it.
/// </summary>
public static class TestClock
{
    public static DateTime UtcNow => DateTime.UtcNow;
}
