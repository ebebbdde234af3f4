namespace NeuroTracServer.ViewModels
{
    /// <summary>Which sections the master key window offers.</summary>
    public enum RecoveryKeyMode
    {
        BackupOnly,
        RestoreOnly,
        Full
    }
}
