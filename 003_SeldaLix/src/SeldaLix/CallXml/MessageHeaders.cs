using System.Collections.Generic;

namespace SeldaLix
{
	/// <summary>
	/// An ordered list of SIP headers (a name may repeat), passed to the engine as IMessageHeaders
	/// and read by scripts as sipHeaderX variables.
	/// </summary>
	public class MessageHeaders : IMessageHeaders
	{
		public class Header
		{
			public string name;
			public string value;

			public Header(string name, string value)
			{
				this.name = name;
				this.value = value;
			}

			public override string ToString()
			{
				return name + ": " + value;
			}
		}

		public readonly List<Header> _headers = new List<Header>();

		public MessageHeaders()
		{
		}

		public MessageHeaders(IMessageHeaders headers)
		{
			if (headers == null)
			{
				return;
			}
			for (int i = 0; i < headers.Count; i++)
			{
				string name, value;
				headers.GetHeader(i, out name, out value);
				AddHeader(name, value);
			}
		}

		/// <summary>
		/// A new list holding only the User-Agent header of this product; callers add their own
		/// headers to it.
		/// </summary>
		public static MessageHeaders UserAgentHeader
		{
			get
			{
				var headers = new MessageHeaders();
				headers.AddHeader("User-Agent", string.IsNullOrEmpty(ProductInfo.ProductTypeAndVersion) ? "SeldaLix " + StaticObjects.AssemblyVersion : ProductInfo.ProductTypeAndVersion);
				return headers;
			}
		}

		public void AddHeader(string name, string value)
		{
			_headers.Add(new Header(name, value));
		}

		public IEnumerable<Header> Headers
		{
			get { return _headers; }
		}

		/// <summary>
		/// The value of the first header with this name (names compare case-insensitively), or null.
		/// </summary>
		public string this[string name]
		{
			get
			{
				foreach (var h in _headers)
				{
					if (string.Compare(h.name, name, true) == 0)
					{
						return h.value;
					}
				}
				return null;
			}
		}

		public int Count
		{
			get { return _headers.Count; }
		}

		public void GetHeader(int index, out string name, out string value)
		{
			name = _headers[index].name;
			value = _headers[index].value;
		}

		public override string ToString()
		{
			return string.Join("\r\n", _headers);
		}
	}
}
