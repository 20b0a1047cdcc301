/*
 * Base user data header element: an identifier kept both as an enum and as a byte, plus a raw Data
 * array whose size is the element's length. Implicit conversions turn a header, or a whole
 * collection, to and from bytes through SmppWriter and SmppReader. UserDataHeaderCollection is a
 * list that can filter its elements by type and create typed elements through
 * UserDataHeaderFactory.
 */
using System;
using System.Collections.Generic;
using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.Headers
{
    public class UserDataHeader
    {
        private InformationElementIdentifiers _iei;
        /// <summary>
        /// Kept in step with _iei by every constructor and the IEI setter.
        /// </summary>
        private byte _ieiId;

        public UserDataHeader() {}

        public UserDataHeader(byte iei, byte[] data)
        {
            _ieiId = iei;
            Data = data;
            // Enum.Parse receives the byte's decimal text, so an identifier with no named member
            // still yields an unnamed numeric enum value instead of failing.
            _iei = (InformationElementIdentifiers)Enum.Parse(typeof(InformationElementIdentifiers), _ieiId.ToString());
        }

        public UserDataHeader(InformationElementIdentifiers iei, byte[] data)
        {
            // Convert.ToByte throws OverflowException for an enum value above 255.
            _ieiId = Convert.ToByte(iei);
            Data = data;
            _iei = iei;
        }

        public InformationElementIdentifiers IEI
        {
            get { return _iei; }
            set
            {
                _iei = value;
                _ieiId = Convert.ToByte(value);
            }
        }

        public byte[] Data { get; set; }

        public byte Length
        {
            // A null Data gives 0; more than 255 bytes makes Convert.ToByte throw
            // OverflowException.
            get { return Data == null ? (byte) 0 : Convert.ToByte(Data.Length); }
        }

        public UserDataHeader Clone()
        {
            // The copy is always a plain UserDataHeader, even for a typed subclass, and it is
            // given the same Data array, not a copy.
            return new UserDataHeader(_ieiId, Data);
        }

        public static implicit operator byte[](UserDataHeader header)
        {
            return SmppWriter.WriteUserDataHeader(header);
        }

        public static implicit operator UserDataHeader(byte[] headerData)
        {
            return SmppReader.ReadUserDataHeader(headerData);
        }
    }

    public class UserDataHeaderCollection : List<UserDataHeader>
    {
        /// <summary>
        /// Returns a new list of the matching elements in collection order; it is empty when none
        /// match.
        /// </summary>
        public List<T> Of<T>() where T: UserDataHeader
        {
            var result = new List<T>();
            foreach (var v in this)
                if(v is T)
                    result.Add(v as T);
            return result;
        }
        public void Add(UserDataHeader header)
        {
            base.Add(header);
        }

        /// <summary>
        /// Goes through the factory, so a known identifier produces its typed subclass with the
        /// given data.
        /// </summary>
        public void Add(InformationElementIdentifiers iei, byte[] data)
        {
            base.Add(UserDataHeaderFactory.Create(iei, data));
        }

        public void Add(byte iei, byte[] data)
        {
            base.Add(UserDataHeaderFactory.Create(iei, data));
        }

        public static implicit operator UserDataHeaderCollection(byte[] bytes)
        {
            return SmppReader.ReadUserDataHeaders(bytes);
        }

        public static implicit operator byte[](UserDataHeaderCollection headers)
        {
            return SmppWriter.WriteUserDataHeaders(headers);
        }
    }

}
