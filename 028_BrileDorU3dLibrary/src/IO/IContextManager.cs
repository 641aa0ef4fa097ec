/*
 * Declares per-context symbol bookkeeping: adding symbols, querying single, cumulative and total
 * frequencies, and finding the symbol that matches a frequency.
 */
namespace BrileDor.U3dLibrary.IO
{
    public interface IContextManager
    {
        void AddSymbol(uint context, uint symbol);

        uint GetSymbolFrequency(uint context, uint symbol);

        uint GetCumulativeSymbolFrequency(uint context, uint symbol);

        uint GetTotalSymbolFrequency(uint context);

        uint GetSymbolFromFrequency(uint context, uint symbolFrequency);

    }
}
