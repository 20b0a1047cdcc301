using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SeldaLix.Utils
{
	public static class SubstitutionProcedures
	{
		/// <summary>
		/// Replaces every "prefix NAME suffix" in str with processor(NAME), left to right; the text a
		/// processor returns is not searched again in this call. An occurrence whose NAME contains
		/// notAllowedInName, or lacks requiredInName, is left as it is and the search goes on after
		/// its prefix: so with prefix "$", suffix ";" and notAllowedInName "$", "$a$b;" only
		/// replaces "$b;".
		/// </summary>
		public static string Substitute(string str, string prefix, string suffix, Func<string, string> processor, string notAllowedInName = null, string requiredInName = null)
		{
			if (str == null)
			{
				return null;
			}

			var sb = new StringBuilder();
			int position = 0;
			int searchFrom = 0;
			while (true)
			{
				int prefixIndex = str.IndexOf(prefix, searchFrom, StringComparison.Ordinal);
				if (prefixIndex == -1)
				{
					break;
				}

				int nameIndex = prefixIndex + prefix.Length;
				int suffixIndex = str.IndexOf(suffix, nameIndex, StringComparison.Ordinal);
				if (suffixIndex == -1)
				{
					break;
				}

				string name = str.Substring(nameIndex, suffixIndex - nameIndex);
				if ((!string.IsNullOrEmpty(notAllowedInName) && name.Contains(notAllowedInName)) ||
					(!string.IsNullOrEmpty(requiredInName) && !name.Contains(requiredInName)))
				{
					searchFrom = prefixIndex + 1;
					continue;
				}

				sb.Append(str, position, prefixIndex - position);
				sb.Append(processor(name));
				position = suffixIndex + suffix.Length;
				searchFrom = position;
			}

			if (position == 0)
			{
				return str;
			}

			sb.Append(str, position, str.Length - position);
			return sb.ToString();
		}
	}

	/// <summary>
	/// Evaluates the 'test' attributes of CallXML (after their $variables; are replaced):
	/// operands compared with == (or =), !=, &lt;, &gt;, &lt;=, &gt;= (as numbers when both sides are
	/// numbers, else as text), joined with &amp;&amp; / and, || / or, negated with !, grouped with
	/// parentheses; text may be quoted with ' or ". An operand alone is true unless it is empty,
	/// "false" or "0".
	/// </summary>
	public static class ExpressionsEngine
	{
		public static bool EvaluateBooleanExpression(string expression)
		{
			var parser = new Parser(expression);
			bool result = parser.ParseOr();
			parser.SkipSpaces();
			if (!parser.AtEnd)
			{
				throw new FormatException(string.Format("unexpected '{0}' in expression '{1}'", expression.Substring(parser.Position), expression));
			}
			return result;
		}

		private class Parser
		{
			private readonly string _s;
			public int Position;

			public Parser(string s)
			{
				_s = s ?? "";
			}

			public bool AtEnd
			{
				get { return Position >= _s.Length; }
			}

			public void SkipSpaces()
			{
				while (!AtEnd && char.IsWhiteSpace(_s[Position]))
				{
					Position++;
				}
			}

			private bool TryRead(string token, bool isWord = false)
			{
				SkipSpaces();
				if (string.Compare(_s, Position, token, 0, token.Length, isWord ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) != 0)
				{
					return false;
				}
				int end = Position + token.Length;
				if (isWord && (Position > 0 && !char.IsWhiteSpace(_s[Position - 1]) && _s[Position - 1] != ')' && _s[Position - 1] != '\'' && _s[Position - 1] != '"'
					|| end < _s.Length && !char.IsWhiteSpace(_s[end]) && _s[end] != '(' && _s[end] != '!'))
				{
					return false;
				}
				Position = end;
				return true;
			}

			public bool ParseOr()
			{
				bool result = ParseAnd();
				while (TryRead("||") || TryRead("or", true))
				{
					bool right = ParseAnd();
					result = result || right;
				}
				return result;
			}

			private bool ParseAnd()
			{
				bool result = ParseUnary();
				while (TryRead("&&") || TryRead("and", true))
				{
					bool right = ParseUnary();
					result = result && right;
				}
				return result;
			}

			private bool ParseUnary()
			{
				SkipSpaces();
				if (!AtEnd && _s[Position] == '!' && (Position + 1 >= _s.Length || _s[Position + 1] != '='))
				{
					Position++;
					return !ParseUnary();
				}
				if (TryRead("("))
				{
					bool result = ParseOr();
					if (!TryRead(")"))
					{
						throw new FormatException("missing ')' in expression: " + _s);
					}
					return result;
				}
				return ParseComparison();
			}

			private static readonly string[] _operators = { "==", "!=", "<>", "<=", ">=", "<", ">", "=" };

			private bool ParseComparison()
			{
				string left = ParseOperand();
				SkipSpaces();
				foreach (string op in _operators)
				{
					if (string.Compare(_s, Position, op, 0, op.Length, StringComparison.Ordinal) == 0)
					{
						Position += op.Length;
						string right = ParseOperand();
						return Compare(left, op, right);
					}
				}
				return !(left.Length == 0 || left == "0" || string.Compare(left, "false", true) == 0);
			}

			private string ParseOperand()
			{
				SkipSpaces();
				if (AtEnd)
				{
					return "";
				}
				char c = _s[Position];
				if (c == '\'' || c == '"')
				{
					int end = _s.IndexOf(c, Position + 1);
					if (end == -1)
					{
						throw new FormatException("unterminated text in expression: " + _s);
					}
					string text = _s.Substring(Position + 1, end - Position - 1);
					Position = end + 1;
					return text;
				}
				int start = Position;
				while (!AtEnd)
				{
					c = _s[Position];
					if (char.IsWhiteSpace(c) || c == '(' || c == ')' || c == '=' || c == '<' || c == '>' || c == '&' || c == '|' ||
						(c == '!' && Position + 1 < _s.Length && _s[Position + 1] == '='))
					{
						break;
					}
					Position++;
				}
				return _s.Substring(start, Position - start);
			}

			private static bool Compare(string left, string op, string right)
			{
				double l, r;
				int comparison;
				if (double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out l) &&
					double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out r))
				{
					comparison = l.CompareTo(r);
				}
				else
				{
					comparison = string.CompareOrdinal(left, right);
				}

				switch (op)
				{
					case "==":
					case "=":
						return comparison == 0;
					case "!=":
					case "<>":
						return comparison != 0;
					case "<":
						return comparison < 0;
					case ">":
						return comparison > 0;
					case "<=":
						return comparison <= 0;
					default:
						return comparison >= 0;
				}
			}
		}
	}
}

namespace SeldaLix
{
	public static class TimeConversionProcedures
	{
		/// <summary>
		/// Parses a date "yyyy-MM-dd" (year given) or "MM-dd" (every year); '/' and '.' also
		/// separate the parts.
		/// </summary>
		public static bool TryParseString(string s, out int? year, out int month, out int day)
		{
			year = null;
			month = 0;
			day = 0;
			if (string.IsNullOrWhiteSpace(s))
			{
				return false;
			}

			string[] parts = s.Trim().Split('-', '/', '.');
			int y = 2000, m, d;
			int i = 0;
			if (parts.Length == 3)
			{
				if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out y))
				{
					return false;
				}
				i = 1;
			}
			else if (parts.Length != 2)
			{
				return false;
			}

			if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out m) ||
				!int.TryParse(parts[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out d) ||
				y < 1 || y > 9999 || m < 1 || m > 12 || d < 1 || d > DateTime.DaysInMonth(parts.Length == 3 ? y : 2000, m))
			{
				return false;
			}

			if (parts.Length == 3)
			{
				year = y;
			}
			month = m;
			day = d;
			return true;
		}
	}
}

namespace SeldaLix.CallXml
{
	public static class CallXmlParameterConvertor
	{
		/// <summary>
		/// "Name1: value1; Name2: value2" (';' or line breaks between headers) to (name, value)
		/// pairs; null or empty gives null.
		/// </summary>
		public static List<Tuple<string, string>> ToHeaders(string s)
		{
			if (string.IsNullOrWhiteSpace(s))
			{
				return null;
			}

			var result = new List<Tuple<string, string>>();
			foreach (string item in s.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (item.Trim().Length == 0)
				{
					continue;
				}
				int colonIndex = item.IndexOf(':');
				if (colonIndex <= 0)
				{
					throw new CallXmlException(string.Format("invalid header '{0}': expected 'name: value'", item.Trim()));
				}
				result.Add(new Tuple<string, string>(item.Substring(0, colonIndex).Trim(), item.Substring(colonIndex + 1).Trim()));
			}
			return result;
		}

		/// <summary>
		/// "a=x:1;a=y:2" or "x:1;y:2" (';' or line breaks between them) to SDP lines "a=x:1", "a=y:2";
		/// null or empty gives null.
		/// </summary>
		public static string[] ToSdpAttributeLines(string s)
		{
			if (string.IsNullOrWhiteSpace(s))
			{
				return null;
			}

			var lines = new List<string>();
			foreach (string item in s.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string line = item.Trim();
				if (line.Length != 0)
				{
					lines.Add(line.StartsWith("a=") ? line : "a=" + line);
				}
			}
			return lines.ToArray();
		}

		public static double? ToDouble(string s)
		{
			return SeldaLix.VoipStatus.DoubleEx.ParseNullable(s);
		}
	}
}
