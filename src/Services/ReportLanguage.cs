namespace TorriBex.Services;

/// <summary>
/// Language and direction of a printed report. ArabicRtl is the same member as Arabic.
/// </summary>
public enum ReportLanguage
{
    Arabic,
    ArabicRtl = Arabic,
    EnglishLtr
}
