/*
 * Holds the outcome of an analysis update: Ok sets Success and the patient, Fail clears Success
 * and records the error, leaving the other property null.
 */
using TorriBex.Models;

namespace TorriBex.Services;

public class AnalysisUpdateResult
{
    public bool Success { get; set; }
    public AnalysisUpdateError? Error { get; set; }
    public Patient? Patient { get; set; }

    public static AnalysisUpdateResult Ok(Patient patient) => new()
    {
        Success = true,
        Patient = patient
    };

    public static AnalysisUpdateResult Fail(AnalysisUpdateError error) => new()
    {
        Success = false,
        Error = error
    };
}
