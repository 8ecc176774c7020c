namespace QcMain.Lis
{
    /// <summary>Whether traffic actually came from the machine the selected profile simulates.</summary>
    public enum QcLisMachineMatch
    {
        Match,
        Mismatch,
        /// <summary>
        /// Unknown keeps undetermined traffic separate from a confirmed Mismatch.
        /// </summary>
        Unknown
    }
}
