namespace DorreTix.Services
{
    /// <summary>Contiguous half-open character range [<see cref="Start"/>, <see cref="End"/>) into processed text.</summary>
    public readonly record struct SentenceSpan(int Start, int Length)
    {
        /// <summary>
        /// Exclusive end. Example: (10, 5) covers indices 10–14, and End is 15.
        /// </summary>
        public int End => Start + Length;
    }
}
