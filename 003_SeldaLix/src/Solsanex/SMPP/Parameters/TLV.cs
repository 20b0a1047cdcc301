using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Solsanex.SMPP.Common;
using System.Linq.Expressions;

namespace Solsanex.SMPP.Parameters
{
	/// <summary>
	/// Represents a TLV structure.
	/// </summary>
	public class TLV
	{
		/// <summary>
		/// Gets or sets the TLV tag.
		/// </summary>
		/// <value>
		/// The TLV tag.
		/// </value>
		public ushort Tag { get; set; }

		/// <summary>
		/// Gets the length of the value.
		/// </summary>
		public ushort Length
		{
			get
			{
				// A null Value reports a length of zero instead of throwing.
				if (Value == null) return 0;
				// The length field is 16-bit, so this is exact only for values up to 65535 bytes.
				return (ushort)Value.Length; 
			}
		}
		/// <summary>
		/// Gets or sets the value of TLV parameter.
		/// </summary>
		public byte[] Value { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="TLV"/> class.
		/// </summary>
		public TLV()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TLV"/> class.
		/// </summary>
		/// <param name="tag">The tag.</param>
		/// <param name="val">The value.</param>
		public TLV(ushort tag, byte[] val)
		{
			Tag = tag;
			Value = val;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TLV"/> class.
		/// </summary>
		/// <param name="tag">The tag.</param>
		/// <param name="val">The value.</param>
		public TLV(OptionalTags tag, byte[] val)
		{
			Tag = Convert.ToUInt16(tag);
			Value = val;
		}

		/// <summary>
		/// Gets or sets value of the TLV tag.
		/// </summary>
		public OptionalTags TagValue
		{
			// TagValue and Tag are two views of one field; a tag with no OptionalTags member still
			// round-trips as its number.
			get { return (OptionalTags)Tag; }
			set { Tag = (ushort)value; }
		}

		/// <summary>
		/// Returns a hash code for this instance.
		/// </summary>
		/// <returns>
		/// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
		/// </returns>
		public override int GetHashCode()
		{
			// The hash depends on the tag only, so parameters with equal tags share a hash
			// whatever their values.
			return Tag.GetHashCode();
		}
	}

	/// <summary>
	/// Represents a collection of TLV structures.
	/// </summary>
	public class TLVCollection : List<TLV>
	{
		#region Static

		/// <summary>
		/// Holds the compiled factory used to build a typed parameter from raw bytes.
		/// </summary>
		private class TLVTypeRegistration
		{
			public Func<byte[], TLV> Constructor;
		}

		/// <summary>
		/// Maps a tag to its factory. Registrations may be added from any thread at any time, and a
		/// later registration for a tag replaces the earlier one.
		/// </summary>
		private static readonly ConcurrentDictionary<ushort, TLVTypeRegistration> s_registrations;
		private static readonly Type s_byteArrayType;

		/// <summary>
		/// The built-in parameter types are registered once, before any lookup; a user registration
		/// for one of these tags overrides it.
		/// </summary>
		static TLVCollection()
		{
			s_registrations = new ConcurrentDictionary<ushort, TLVTypeRegistration>();
			s_byteArrayType = typeof(byte[]);

			//register base types
			RegisterParameter<MessagePayloadParameter>(OptionalTags.MessagePayload);
			RegisterParameter<SARReferenceNumberParamter>(OptionalTags.SARReferenceNumber);
			RegisterParameter<SARSequenceNumberParameter>(OptionalTags.SARSequenceNumber);
			RegisterParameter<SARTotalSegmentsParameter>(OptionalTags.SARTotalSegments);
			RegisterParameter<MoreMessagesToSendParameter>(OptionalTags.MoreMessagesToSend);
			RegisterParameter<MessageStateParameter>(OptionalTags.MessageState);
			RegisterParameter<ReceiptedMessageIdParameter>(OptionalTags.ReceiptedMessageId);
			RegisterParameter<DPFParameter>(OptionalTags.SetDPF);
			RegisterParameter<NetworkErrorCodeParameter>(OptionalTags.NetworkErrorCode);
		}

		/// <summary>
		/// Finds the constructor taking a single byte[] (internal ones count, since
		/// DeclaredConstructors includes non-public ones) and compiles a delegate for it, so
		/// parsing does not go through reflection each time.
		/// </summary>
		private static Func<byte[], TLV> CreateConstructorFunction(Type type)
		{
			var constructor = type.GetTypeInfo().DeclaredConstructors
							   .FirstOrDefault(c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType == s_byteArrayType);
			// Registration fails here, at once, rather than when a matching parameter arrives.
			if (constructor == null)
				throw new ArgumentException($"Type '{type.FullName}' must have a constructor with one parameter of type byte[]");
			var dataParam = Expression.Parameter(s_byteArrayType, "data");

			var newExpression = Expression.New(constructor, dataParam);
			// The cast to TLV lets one delegate type serve every parameter class.
			return Expression.Lambda<Func<byte[], TLV>>(Expression.Convert(newExpression, typeof(TLV)), dataParam).Compile();
		}
		/// <summary>
		/// Registers the TLV parameter.
		/// </summary>
		/// <typeparam name="TParameter">The type of the TLV parameter.</typeparam>
		/// <param name="tag">The TLV tag.</param>
		public static void RegisterParameter<TParameter>(OptionalTags tag) where TParameter: TLV
		{
			RegisterParameter<TParameter>((ushort)tag);
		}

		/// <summary>
		/// Registers the TLV parameter.
		/// </summary>
		/// <typeparam name="TParameter">The type of the TLV parameter.</typeparam>
		/// <param name="tag">The TLV tag.</param>
		public static void RegisterParameter<TParameter>(ushort tag) where TParameter : TLV
		{
			var type = typeof(TParameter);
			
			// Indexer assignment, so registering a tag again replaces its factory.
			s_registrations[tag] = new TLVTypeRegistration() {
				Constructor = CreateConstructorFunction(type)
			};
		}

		/// <summary>
		/// Tags without a registration fall back to a plain TLV, so their raw bytes are kept.
		/// </summary>
		internal static TLV CreateParameter(ushort tag, byte[] data)
		{
			TLVTypeRegistration registration;
			if (s_registrations.TryGetValue(tag, out registration))
			{
				// There is no catch here: if a parameter constructor throws on its data, the
				// exception reaches the caller.
				return registration.Constructor(data);
			}

			// otherwise create regular TLV parameter instance
			return new TLV(tag, data);
		}

		#endregion Static

		/// <summary>
		/// Only the obsolete constructors set this; the DataCodings overload of Add depends on it.
		/// </summary>
		private readonly EncodingMapper _mapper;

		/// <summary>
		/// Initializes a new instance of the <see cref="TLVCollection"/> class.
		/// </summary>
		public TLVCollection()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TLVCollection"/> class.
		/// </summary>
		/// <param name="client">The client.</param>
		[Obsolete("Use default constructor instead.")]
		public TLVCollection(SmppClientBase client)
		{
			// A null client falls back to the default encoding map.
			_mapper = client != null ? client.EncodingMapper : EncodingMapper.Default;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TLVCollection" /> class.
		/// </summary>
		/// <param name="mapper">Character encoding map.</param>
		[Obsolete("Use default constructor instead.")]
		public TLVCollection(EncodingMapper mapper)
		{
			_mapper = mapper;
		}

		/// <summary>
		/// Gets or sets the <see cref="TLV"/> with the specified index.
		/// </summary>
		/// <value></value>
		public new TLV this[int index]
		{
			get { return base[index]; }
			set { base[index] = value; }
		}

		/// <summary>
		/// Gets or sets the <see cref="TLV"/> with the specified tag.
		/// </summary>
		/// <value>
		/// The <see cref="TLV"/>.
		/// </value>
		public TLV this[ushort tag]
		{
			get
			{
				// Linear scan; when a tag appears more than once, the first entry wins.
				for (var i = 0; i < Count; i++)
				{
					var p = this[i];
					if (p.Tag == tag)
					{
						return p;
					}
				}
				return null;
			}
			set
			{
				if (value != null)
				{
					for (var i = 0; i < Count; i++)
					{
						var p = this[i];
						if (p.Tag == tag)
						{
							// The existing object and its type stay; only its bytes are replaced,
							// and only the first match is updated, so fields decoded at
							// construction, such as SequenceNumber, keep their old values.
							p.Value = value.Value;
							return;
						}
					}
					// base.Add bypasses CreateParameter, so the given instance is stored as is.
					base.Add(value);
				}
				else
				{
					// Assigning null removes every entry with this tag.
					RemoveAll(x => x.Tag == tag);
				}
			}
		}

		/// <summary>
		/// Gets or sets the TLV value with specified tag.
		/// </summary>
		/// <param name="tag">TLV tag.</param>
		/// <returns>TLV value as byte array</returns>
		public byte[] this[OptionalTags tag]
		{
			get
			{
				var p = this[(ushort)tag];
				return p?.Value;
			}
			set
			{
				// A null array removes the tag; otherwise a plain TLV is stored, not the
				// registered typed parameter that Add would create.
				TLV tlv = null;
				if (value != null)
				{
					tlv = new TLV(tag, value);
				}
				this[(ushort)tag] = tlv;
			}
		}

		/// <summary>
		/// Adds a TLV structure to the collection.
		/// </summary>
		/// <param name="tlv">The TLV instance.</param>
		public void Add(TLV tlv)
		{
			// Stored as given; several entries may share a tag.
			base.Add(tlv);
		}

		/// <summary>
		/// Adds a TLV structure to the collection.
		/// </summary>
		/// <param name="tag">The TLV tag.</param>
		/// <param name="val">The TLV value.</param>
		public void Add(ushort tag, byte[] val)
		{
			// Goes through the registry, so a registered tag yields its typed parameter.
			var tlv = CreateParameter(tag, val);
			Add(tlv);
		}

		/// <summary>
		/// Adds a TLV structure to the collection using byte array as a value.
		/// </summary>
		/// <param name="tag">The TLV tag.</param>
		/// <param name="val">The TLV string value.</param>
		public void Add(OptionalTags tag, byte[] val)
		{
			var tlv = CreateParameter((ushort)tag, val);
			Add(tlv);
		}

		/// <summary>
		/// Adds a TLV structure to the collection using int value.
		/// </summary>
		/// <param name="tag">The TLV tag.</param>
		/// <param name="val">The TLV string value.</param>
		public void Add(OptionalTags tag, int val)
		{
			// Stored as a four-byte value.
			var data = BufferWriter.WriteInt32(val);
			Add(tag, data);
		}

		/// <summary>
		/// Adds a TLV structure to the collection using int value.
		/// </summary>
		/// <param name="tag">The TLV tag.</param>
		/// <param name="val">The TLV string value.</param>
		public void Add(OptionalTags tag, uint val)
		{
			var data = BufferWriter.WriteUInt32(val);
			Add(tag, data);
		}

		/// <summary>
		/// Adds a TLV structure to the collection using an int value.
		/// </summary>
		/// <param name="tag">The TLV tag.</param>
		/// <param name="val">The TLV integer value.</param>
		public void Add(OptionalTags tag, ushort val)
		{
			Add(tag, BufferWriter.WriteUShort(val));
		}

		/// <summary>		
		/// Adds a TLV structure to the collection using a byte value.
		/// </summary>
		/// <param name="tag">The TLV tag.</param>
		/// <param name="val">The TLV integer value.</param>
		public void Add(OptionalTags tag, byte val)
		{
			// Stored as a one-byte value.
			Add(tag, new[] { val });
		}

		/// <summary>
		/// Adds a TLV structure to the collection using string value and Data coding.
		/// </summary>
		/// <param name="tag">The TLV tag.</param>
		/// <param name="val">The TLV string value.</param>
		/// <param name="dataCoding">The data coding.</param>
		[Obsolete("Use method Add(OptionalTags tag, string val, Encoding encoding)")]
		public void Add(OptionalTags tag, string val, DataCodings dataCoding)
		{
			var encoding = (_mapper ?? EncodingMapper.Default).GetMappedEncoding(dataCoding);
			Add(tag, val, encoding);
		}

		/// <summary>
		/// Adds a TLV structure to the collection using string value and the default encoding.
		/// </summary>
		/// <param name="tag">The TLV tag.</param>
		/// <param name="val">The TLV string value.</param>
		public void Add(OptionalTags tag, string val)
		{
			// Encoding.GetEncoding(0) is the system default ANSI code page on .NET Framework, so
			// the bytes depend on the machine's settings.
			Add(tag, val, System.Text.Encoding.GetEncoding(0));
		}

		/// <summary>
		/// Adds a TLV structure to the collection using string value and encoding.
		/// </summary>
		/// <param name="tag">The TLV tag.</param>
		/// <param name="val">The TLV string value.</param>
		/// <param name="encoding">The encoding to use for string value.</param>
		/// <exception cref="System.ArgumentNullException">encoding</exception>
		public void Add(OptionalTags tag, string val, System.Text.Encoding encoding)
		{
			if (encoding == null)
				throw new ArgumentNullException("encoding");

			// A C-octet string carries a trailing zero byte, which is counted in Length.
			var data = BufferWriter.WriteCOctetString(val, encoding);
			Add(tag, data);
		}

		/// <summary>
		/// Returns a collection of parameters of specified type.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		public IEnumerable<T> Of<T>() where T : TLV
		{
			// Filters by runtime type, so plain TLVs carrying the same tag are skipped.
			foreach (var item in this)
			{
				if (item is T)
					yield return item as T;
			}
		}
	}
}
