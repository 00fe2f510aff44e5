/*
 * Holds the four answer texts of a question and gives them out by position, with indexes 0 to 3
 * mapping to A to D. They come out either one at a time through the indexer or together as a new
 * four-element array.
 */
using System;
using System.Collections.Generic;

namespace WerWirdMillionaer.Domain.Game
{
    public sealed class AnswerSet
    {
        /// <summary>
        /// Fixed at four to match the indexer cases; it does not count how many answers are
        /// non-empty.
        /// </summary>
        public int Length => 4;

        public string this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return A;
                    case 1: return B;
                    case 2: return C;
                    case 3: return D;
                    // Any index outside 0 to 3 throws instead of returning a value.
                    default: throw new ArgumentOutOfRangeException(nameof(index));
                }
            }
        }

        public IReadOnlyList<string> AsList()
        {
            return new[] { A, B, C, D };
        }

        public string A { get; init; } = string.Empty;

        public string B { get; init; } = string.Empty;

        public string C { get; init; } = string.Empty;

        public string D { get; init; } = string.Empty;
    }
}
