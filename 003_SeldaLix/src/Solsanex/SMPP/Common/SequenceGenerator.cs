/*
 * Hands out three independent counters for sequence numbers, 8-bit reference numbers and 16-bit
 * reference numbers. Each counter has its own lock, so a value is read and advanced in one step,
 * and the counters never block one another. Each counter's first value is 1, and it never returns
 * 0 because it resets before incrementing.
 */
namespace Solsanex.SMPP.Common
{
    /// <summary>
    /// Default implementation of <see cref="ISequenceGenerator"/> interface.
    /// </summary>
    /// <remarks>
    /// This class is thread safe.
    /// </remarks>
    public class SequenceGenerator : ISequenceGenerator
    {
        /// <inheritdoc cref="ISequenceGenerator.NextSequenceNumber"/>
        public virtual uint NextSequenceNumber()
        {
            uint num;
            lock (_syncSequenceNumber)
            {
                // Wraps at int.MaxValue, not uint.MaxValue, so values stay between 1 and
                // 2147483647, and the call after 2147483647 returns 1.
                if (_counter == int.MaxValue)
                {
                    _counter = 0u;
                }
                num = ++_counter;
            }
            return num;
        }

        /// <inheritdoc cref="ISequenceGenerator.NextReferenceNumber"/>
        public virtual byte NextReferenceNumber()
        {
            byte num;
            lock (_syncReferenceNumber)
            {
                // Values run from 1 to 255; after 255 the next call returns 1.
                if (_byteCounter == byte.MaxValue)
                {
                    _byteCounter = 0;
                }
                num = ++_byteCounter;
            }
            return num;
        }

        /// <inheritdoc cref="ISequenceGenerator.Next16bitReferenceNumber"/>
        public virtual ushort Next16bitReferenceNumber()
        {
            ushort num;
            lock (_sync16bitReferenceNumber)
            {
                // Values run from 1 to 65535; after 65535 the next call returns 1.
                if (_shortCounter == ushort.MaxValue)
                {
                    _shortCounter = 0;
                }
                num = ++_shortCounter;
            }
            return num;
        }

        private readonly object _syncSequenceNumber = new object();
        private readonly object _syncReferenceNumber = new object();
        private readonly object _sync16bitReferenceNumber = new object();

        private uint _counter;
        private byte _byteCounter;
        private ushort _shortCounter;
    }
}
