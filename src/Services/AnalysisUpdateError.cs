namespace TorriBex.Services;

/// <summary>
/// Each member names one failure cause; there is no success member.
/// </summary>
public enum AnalysisUpdateError
{
    InvalidJsonFormat,
    PatientNotFound,
    DatabaseError
}
