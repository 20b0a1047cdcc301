using System;
using System.Collections.Generic;

namespace Solsanex.SMPP.Common
{
    /// <summary>
    /// Orders receipt keys case-insensitively. The known fields come first in their standard order,
    /// and other keys are ordered alphabetically.
    /// </summary>
    internal class ReceiptItemComparer : IComparer<string>
    {
        public ReceiptItemComparer()
        {
            _list["id"] = 1;
            _list["sub"] = 2;
            _list["dlvrd"] = 3;
            _list["submit date"] = 4;
            _list["done date"] = 5;
            _list["stat"] = 6;
            _list["err"] = 7;
            _list["text"] = 8;
        }

        public int Compare(string x, string y)
        {
            if (string.Compare(x, y, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return 0;
            }

            var xw = GetW(x);
            var yw = GetW(y);
            if (xw == yw)
            {
                return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            }

            return xw - yw;
        }

        private int GetW(string a)
        {
            if (_list.TryGetValue(a, out var val))
            {
                return val;
            }
            // Unknown keys get weight 8, the same as "text", so they are sorted alphabetically
            // against it. "abc" comes before "text" and "zz" after it.
            return _list.Count;
        }

        private readonly Dictionary<string, int> _list = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static ReceiptItemComparer Instance = new ReceiptItemComparer();
    }
}
