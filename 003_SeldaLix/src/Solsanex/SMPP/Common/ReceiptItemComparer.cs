/*
 * Orders receipt item keys, ignoring case, in the standard receipt field order from "id" to
 * "text". Unknown keys come after the first seven known fields. The shared Instance orders
 * Receipt.Items.
 */
using System;
using System.Collections.Generic;

namespace Solsanex.SMPP.Common
{
    internal class ReceiptItemComparer : IComparer<string>
    {
        public ReceiptItemComparer()
        {
            _weights["id"] = 1;
            _weights["sub"] = 2;
            _weights["dlvrd"] = 3;
            _weights["submit date"] = 4;
            _weights["done date"] = 5;
            _weights["stat"] = 6;
            _weights["err"] = 7;
            _weights["text"] = 8;
        }

        public int Compare(string x, string y)
        {
            // Returning 0 for case-only differences makes a sorted list treat "ID" and "id" as the
            // same key.
            if (string.Compare(x, y, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return 0;
            }

            var xWeight = GetWeight(x);
            var yWeight = GetWeight(y);
            if (xWeight == yWeight)
            {
                return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            }

            // Weights run from 1 to 8, so this difference is always small.
            return xWeight - yWeight;
        }

        private int GetWeight(string a)
        {
            if (_weights.TryGetValue(a, out var val))
            {
                return val;
            }
            // Unknown keys get weight 8, the same as "text", and are compared alphabetically with
            // it. So "abc" sorts before "text" and "zzz" after it.
            return _weights.Count;
        }

        private readonly Dictionary<string, int> _weights = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static ReceiptItemComparer Instance = new ReceiptItemComparer();
    }
}
