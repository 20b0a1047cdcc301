/*
 * Writes receipt items as encoded "name:value" bytes to a stream. When no value is passed, the
 * value is looked up in the shared sorted item list. Every overload ends in the four-argument
 * form, which encodes the name with the writer's encoding and the formatted value with a
 * separately chosen encoding. Nothing is written between items unless the caller calls WriteSpace,
 * so the caller controls order and spacing.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Solsanex.SMPP.Common
{
    internal class ItemsWriter
    {
        public ItemsWriter(Stream stream, SortedList<string, string> items, Encoding encoding)
        {
            _stream = stream;
            _items = items;
            _encoding = encoding;
            // The separator is encoded once here, so each WriteSpace call only copies these bytes
            // to the stream.
            _spaceBuf = _encoding.GetBytes(" ");
        }

        public void WriteItem(string name)
        {
            WriteItem(name, "{0}");
        }

        public void WriteItem(string name, string valueFormat)
        {
            // A missing name leaves str null, and string.Format renders a null argument as empty,
            // so the output is just "name:".
            _items.TryGetValue(name, out var str);
            WriteItem(name, str, valueFormat);
        }

        public void WriteItem(string name, object value, string valueFormat)
        {
            WriteItem(name, value, valueFormat, _encoding);
        }

        public void WriteItem(string name, object value, string valueFormat, Encoding valueEncoding)
        {
            // The name and its colon always use the writer's encoding, even when the value uses
            // another one.
            var item = _encoding.GetBytes(name + ":");
            _stream.Write(item, 0, item.Length);

            var val = valueEncoding.GetBytes(string.Format(valueFormat, value));
            _stream.Write(val, 0, val.Length);
        }

        public void WriteSpace()
        {
            _stream.Write(_spaceBuf, 0, _spaceBuf.Length);
        }

        private readonly Stream _stream;
        private readonly SortedList<string, string> _items;
        private readonly Encoding _encoding;
        private readonly byte[] _spaceBuf;
    }
}
