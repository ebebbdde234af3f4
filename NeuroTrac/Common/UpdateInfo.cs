namespace NeuroTrac.Common
{
    /// <summary>The update server's answer on the latest version.</summary>
    public class UpdateInfo
    {
        public string Version { get; set; }

        public string Changelog { get; set; }
    }
}
