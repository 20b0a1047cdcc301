/*
 * Holds a short message body with its user data headers. The + operator joins two instances into
 * one, and Clone makes a deep copy.
 */
using Solsanex.SMPP.Headers;
using System;

namespace Solsanex.SMPP.Common
{
    public class UserData
    {
        public UserData()
        {
            this.Headers = new UserDataHeaderCollection();
        }

        public byte[] ShortMessage { get; set; }

        public UserDataHeaderCollection Headers { get; set; }

        /// <summary>
        /// A null operand returns the other operand itself, not a copy. Otherwise the headers are
        /// joined x first then y, reusing the same header objects. The bodies are concatenated with
        /// a null body treated as empty: 3 bytes plus 2 gives 5, with y copied from index 3.
        /// </summary>
        public static UserData operator +(UserData x, UserData y)
        {
            if (x == null)
            {
                return y;
            }
            if (y == null)
            {
                return x;
            }

            UserData data = new UserData();
            foreach (UserDataHeader header in x.Headers)
            {
                data.Headers.Add(header);
            }
            foreach (UserDataHeader header2 in y.Headers)
            {
                data.Headers.Add(header2);
            }

            int length = 0;
            if (x.ShortMessage != null)
            {
                length += x.ShortMessage.Length;
            }
            if (y.ShortMessage != null)
            {
                length += y.ShortMessage.Length;
            }

            data.ShortMessage = new byte[length];
            int index = 0;
            if (x.ShortMessage != null)
            {
                Array.Copy(x.ShortMessage, 0, data.ShortMessage, index, x.ShortMessage.Length);
                index = x.ShortMessage.Length;
            }
            if (y.ShortMessage != null)
            {
                Array.Copy(y.ShortMessage, 0, data.ShortMessage, index, y.ShortMessage.Length);
            }

            return data;
        }

        /// <summary>
        /// Each header is copied through its own Clone and the bytes into a new array, so changing
        /// the clone does not change the source. A null body stays null.
        /// </summary>
        public UserData Clone()
        {
            UserData clone = new UserData();
            foreach (UserDataHeader header in this.Headers)
            {
                clone.Headers.Add(header.Clone());
            }
            if (ShortMessage != null)
            {
                clone.ShortMessage = new byte[ShortMessage.Length];
                Array.Copy(ShortMessage, 0, clone.ShortMessage, 0, ShortMessage.Length);
            }

            return clone;
        }
    }
}
