namespace CylaLix.Agent
{
    /// <summary>
    /// What ClusterItemSessionAdmission.Complete decides for the origin marker at logout: only a
    /// session that was admitted stamps it.
    /// </summary>
    internal enum ClusterItemLogoutStampDecision
    {
        Stamp,
        SkipRefused,
        SkipNeverAdmitted,
    }
}
