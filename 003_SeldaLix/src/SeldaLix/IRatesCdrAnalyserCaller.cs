/*
 * Gives a CDR analyser its price lists by count and index, each rate a prefix with a per-second
 * price, and takes back each list's total cost.
 */
using System;
using System.Runtime.InteropServices;

namespace SeldaLix
{
    [ComVisible(true), Guid("0B82100A-E52C-4914-8601-82637369600E")]
    public interface IRatesCdrAnalyserCaller
    {
        int GetPricelistsCount();
        int GetPricelistRatesCount(int pricelistIndex);
        void GetPricelistRate(int pricelistIndex, int rateIndex, out string prefix, out double ratePerSecond);
        void Report(int pricelistIndex, double totalCost);
    }
}
