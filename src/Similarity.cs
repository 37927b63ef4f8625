/*
 * Caps the term-frequency score factor so repeats count like one match.
 */
using System;
using System.Linq;
using Lucene.Net.Search;

namespace QuameZa
{
    public class Similarity : DefaultSimilarity
    {
        public override float Tf(float freq)
        {
            // The base factor is sqrt(freq): freq 4 gives 2, capped to 1; freq 0 stays 0.
            return System.Math.Min(base.Tf(freq), 1.0f);
        }
    }
}
