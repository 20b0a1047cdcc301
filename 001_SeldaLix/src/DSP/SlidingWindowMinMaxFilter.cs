/*
 * Tracks the minimum or maximum of values within a sliding time window, at amortized constant cost
 * per input. The list keeps only values that could still become the extreme. Input drops from the
 * back every element the new value makes obsolete, so values are monotonic from first to last,
 * times increase, and the first element is the current extreme. OnTimeObserved drops expired
 * elements from the front, so callers must call it as time advances for MinMaxValue to reflect the
 * window.
 */
using System.Collections.Generic;

namespace SeldaLix.DSP
{
    public class SlidingWindowMinMaxFilter
    {
        private readonly uint _windowTimeTicks;
        private readonly bool _minOrMax; // min if true, else max

        public SlidingWindowMinMaxFilter(
            uint windowTimeTicks,
            bool minOrMax
        )
        {
            _windowTimeTicks = windowTimeTicks;
            _minOrMax = minOrMax;
        }

        private LinkedList<Element> _elementsSorted = new LinkedList<Element>();

        public void Input(
            float value,
            uint now
        )
        {
            // Min-filter example: inputs 5, 3, 4 at times 1, 2, 3 leave [3, 4], since 3 removed 5
            // and 4 stays in case 3 expires first; an equal value replaces the older one, keeping
            // the newer time.
            while (_elementsSorted.Count != 0 && (_minOrMax ? (_elementsSorted.Last.Value.Value >= value) : (_elementsSorted.Last.Value.Value <= value)))
            {
                _elementsSorted.RemoveLast();
            }
            _elementsSorted.AddLast(new Element { Value = value, Time32 = now });
        }
        private class Element
        {
            public float Value;
            public uint Time32;

            public override string ToString()
            {
                return $"ts{Time32}-{Value}";
            }
        }

        /// <summary>
        /// Null when the list is empty, before any input or after every element has expired.
        /// </summary>
        public float? MinMaxValue
        {
            get
            {
                return _elementsSorted.First?.Value?.Value;
            }
        }

        public bool OnTimeObserved(
            uint now
        )
        {
            // Unsigned subtraction wraps: with now 5 and a window of 10, min becomes 4294967291.
            uint min = now - _windowTimeTicks;

            bool result = false;

            while (true)
            {
                if (_elementsSorted.Count == 0)
                {
                    // nothing found
                    break;
                }
                Element e = _elementsSorted.First.Value;

                if (MiscProcedures.TimeStamp1IsLess(min, e.Time32))
                {
                    // all subsequent values are not less either
                    break;
                }

                // remove the top element
                _elementsSorted.RemoveFirst();

                // Reports that at least one element expired, so the caller can tell the extreme
                // may have changed.
                result = true;
            }

            return result;
        }
    }
}
