namespace TortaRix.Selfie.Compression 
{ 
    /// <summary>
    /// Says whether a step holds a literal symbol, a match, or both, since 3 equals 1 | 2.
    /// </summary>
    internal enum MatchState
    {
        HasSymbol = 1,
        HasMatch = 2,
        HasSymbolAndMatch = 3,
    }
}
