/*
 * Keeps per-context symbol statistics that BitStreamRead and BitStreamWrite consult in lockstep.
 * Adaptive contexts hold a lazily created histogram whose index 0 is the escape count. The other
 * contexts answer with fixed uniform figures and never store anything. The coders ask for a total,
 * a cumulative count and a frequency to narrow their interval, and AddSymbol updates the histogram
 * afterwards.
 */
using System.Collections.Generic;

namespace BrileDor.U3dLibrary.IO
{
    /// <summary>
    /// Symbol statistics of one block: contexts 1..1023 are adaptive histograms (escape symbol 0
    /// starts at 1), context 0 is uniform over 256 symbols and StaticFull + n uniform over n.
    /// </summary>
    public class ContextManager : IContextManager
    {
        /// <summary>
        /// Bounds the total so range * total stays below 2^32: 65536 * 8191 = 536,805,376.
        /// </summary>
        const uint MaxCumulative = 0x1FFF;
        const uint MaxSymbol = 0xFFFF;
        readonly Dictionary<uint, List<uint>> histograms = new Dictionary<uint, List<uint>>();
        readonly Dictionary<uint, uint> totals = new Dictionary<uint, uint>();

        static bool IsAdaptive(uint context) => context != Context.Context8 && context < Context.StaticFull;

        List<uint> Histogram(uint context)
        {
            if (!histograms.TryGetValue(context, out var h))
            {
                // A new histogram holds only the escape, count 1, so the first value in a context
                // is always escaped.
                histograms[context] = h = new List<uint> { 1 };
                totals[context] = 1;
            }
            return h;
        }

        public void AddSymbol(uint context, uint symbol)
        {
            // Non-adaptive contexts and symbols above 0xFFFF leave the statistics unchanged.
            if (!IsAdaptive(context) || symbol > MaxSymbol) return;
            var h = Histogram(context);
            while (h.Count <= symbol) h.Add(0);
            h[(int)symbol]++;
            var total = totals[context] + 1;
            if (total >= MaxCumulative)
            {
                total = 0;
                // Halving rounds up, so a count of 1 stays 1 and no seen symbol becomes uncodable;
                // counts {1, 3, 0} become {1, 2, 0}.
                for (int i = 0; i < h.Count; i++) total += h[i] = (h[i] + 1) / 2;
            }
            totals[context] = total;
        }

        public uint GetSymbolFrequency(uint context, uint symbol)
        {
            if (!IsAdaptive(context)) return 1;
            var h = Histogram(context);
            return symbol < h.Count ? h[(int)symbol] : 0;
        }

        public uint GetCumulativeSymbolFrequency(uint context, uint symbol)
        {
            // Uniform contexts number their symbols from 1, so symbol s spans [s - 1, s).
            if (!IsAdaptive(context)) return symbol - 1;
            var h = Histogram(context);
            uint cum = 0;
            for (int i = 0; i < symbol && i < h.Count; i++) cum += h[i];
            return cum;
        }

        public uint GetTotalSymbolFrequency(uint context)
        {
            if (context == Context.Context8) return 256;
            // For StaticFull + n, the total is n.
            if (!IsAdaptive(context)) return context - Context.StaticFull;
            Histogram(context);
            return totals[context];
        }

        public uint GetSymbolFromFrequency(uint context, uint symbolFrequency)
        {
            if (!IsAdaptive(context)) return symbolFrequency + 1;
            var h = Histogram(context);
            uint cum = 0;
            for (int i = 0; i < h.Count; i++)
            {
                cum += h[i];
                // Returns the first symbol whose running sum passes the target; with counts {1, 2,
                // 1}, target 0 gives 0, targets 1 and 2 give 1, and target 3 gives 2.
                if (cum > symbolFrequency) return (uint)i;
            }
            return 0;
        }

        /// <summary>
        /// Reverses the bit order of a byte, as the coder sends the highest bit first.
        /// </summary>
        public static uint SwapBits8(uint value) => (Constants.Swap8[value & 0xF] << 4) | Constants.Swap8[(value >> 4) & 0xF];
    }
}
