namespace TorriBex.Services;

/// <summary>
/// Which analysis JSON of a patient is read or written: Ceph goes to CephAnalysisData, Model to
/// ModelAnalysisData.
/// </summary>
public enum AnalysisType
{
    Ceph,
    Model
}
