namespace FenteVio.VSS
{
    /// <summary>A volume of a snapshot set: its root path, and its snapshot once the set is taken.</summary>
    public class HVCloneVolume
    {
        public string Path { get; set; }
        public VssSnapshotProperties SnapshotProperties { get; set; }
    }
}
