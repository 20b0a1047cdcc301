using System.Text;
using Solsanex.SMPP.Common;

namespace Solsanex.SMPP.Parameters
{
	/// <summary>
	/// Represents a parameter that contains a string value (C-string).
	/// </summary>
	public abstract class StringParameter : TLV
	{
		/// <summary>
		/// Gets the text.
		/// </summary>
		protected string Text { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="StringParameter"/> class.
		/// </summary>
		/// <param name="tag">The tag.</param>
		/// <param name="text">The text.</param>
		protected StringParameter(ushort tag, string text) : this(tag, text, Encoding.ASCII)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="StringParameter"/> class.
		/// </summary>
		/// <param name="tag">The tag.</param>
		/// <param name="text">The text.</param>
		/// <param name="encoding">The encoding.</param>
		protected StringParameter(ushort tag, string text, Encoding encoding)
		{
			// The ushort overloads accept tags that have no OptionalTags member.
			Tag   = tag;
			// The text is written as a null-terminated octet string in the given encoding; Text
			// keeps the caller's string, not a decoded copy.
			Value = BufferWriter.WriteCOctetString(text, encoding);

			Text = text;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="StringParameter"/> class.
		/// </summary>
		/// <param name="tag">The tag.</param>
		/// <param name="text">The text.</param>
		protected StringParameter(OptionalTags tag, string text) : this(tag, text, Encoding.ASCII)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="StringParameter" /> class.
		/// </summary>
		/// <param name="tag">The tag.</param>
		/// <param name="text">The text.</param>
		/// <param name="encoding">The encoding.</param>
		protected StringParameter(OptionalTags tag, string text, Encoding encoding)
		{
			// The overloads without an encoding use ASCII.
			TagValue = tag;
			Value    = BufferWriter.WriteCOctetString(text, encoding);
			Text     = text;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="StringParameter"/> class.
		/// </summary>
		/// <param name="tag">The tag.</param>
		/// <param name="data">The data.</param>
		protected StringParameter(ushort tag, byte[] data)
		{
			Tag   = tag;
			Value = data;
			// Unlike the OptionalTags overloads, this one takes no encoding and always decodes as
			// ASCII.
			Text = BufferReader.ReadCString(data, Encoding.ASCII);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="StringParameter"/> class.
		/// </summary>
		/// <param name="tag">The tag.</param>
		/// <param name="data">The data.</param>
		protected StringParameter(OptionalTags tag, byte[] data) : this(tag, data, Encoding.ASCII)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="StringParameter"/> class.
		/// </summary>
		/// <param name="tag">The tag.</param>
		/// <param name="data">The data.</param>
		/// <param name="encoding">The encoding.</param>
		protected StringParameter(OptionalTags tag, byte[] data, Encoding encoding)
		{
			TagValue = tag;
			Value    = data;
			// Text is only as faithful as the agreement on encoding: bytes written in another
			// encoding decode to different characters.
			Text     = BufferReader.ReadCString(data, encoding);
		}
	}
}
