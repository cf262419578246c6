namespace BrabeRex.Lite
{
    public sealed class GameInspection
    {
        public bool NeedsUpdate { get; set; }
        /// <summary>
        /// Bytes still to download, without what staged and partial downloads already hold.
        /// </summary>
        public long DownloadBytes { get; set; }
    }
}
