namespace BrabeRex.Lite
{
    /// <summary>
    /// One target of a FileTransaction. A null Replacement deletes the file at Path; otherwise
    /// the file at Replacement, whose SHA-256 is Sha256, takes its place.
    /// </summary>
    public sealed class FileChange
    {
        public string Path { get; set; }
        public string Replacement { get; set; }
        public string Sha256 { get; set; }
    }
}
