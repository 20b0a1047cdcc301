/*
 * Base of all PDUs: holds the header, a free Tag, and the owning client. The encoding mapper comes
 * from the client when one is set. A mapper stored with SetEncodingMapper is used only while
 * Client is null.
 */
using Solsanex.SMPP.Common;
using Solsanex.SMPP.Encodings;
using Solsanex.SMPP.Headers;
using Solsanex.SMPP.Parameters;

namespace Solsanex.SMPP.PDU
{
    public abstract class SmppPDU 
    {
        private EncodingMapper _encodingMapper;

        public SmppHeader Header { get; set; }

        public SmppClientBase Client { get; private set; }

        public object Tag { get; set; }

        protected SmppPDU(SmppHeader header)
        {
            Header = header;
        }

        internal void SetClient(SmppClientBase client)
        {
            Client = client;
        }

        internal void SetEncodingMapper(EncodingMapper mapper)
        {
            _encodingMapper = mapper;
        }

        internal EncodingMapper GetEncodingMapper()
        {
            if (Client == null)
                return _encodingMapper;

            return Client.EncodingMapper;
        }

        public override string ToString()
        {
            return Header.ToString();
        }
    }
}
