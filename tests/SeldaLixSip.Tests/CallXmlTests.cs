using System.Collections.Generic;
using SeldaLix.Utils;
using Xunit;

namespace SeldaLix.Tests.Sip
{
	public class CallXmlTests
	{
		static readonly Dictionary<string, string> Vars = new Dictionary<string, string> { { "a", "A" }, { "i", "2" }, { "arr[2]", "X" } };

		[Fact]
		public void Substitute_ReplacesNamesBetweenPrefixAndSuffix_SkippingExcludedForms ()
		{
			Assert.Equal ("x=A, y=", SubstitutionProcedures.Substitute ("x=$a;, y=$b;", "$", ";", n => Vars.ContainsKey (n) ? Vars [n] : ""));
			// $arr[$i;]; : the array element named by another variable; "$a;" before it is no match (';' inside)
			Assert.Equal ("$a; X", SubstitutionProcedures.Substitute ("$a; $arr[$i;];", "$", ";];", n => n == "arr[$i" ? "X" : "?", ";"));
			// a name holding the excluded text is skipped; one lacking the required text too
			Assert.Equal ("$aA", SubstitutionProcedures.Substitute ("$a$a;", "$", ";", n => Vars [n], "$"));
			Assert.Equal ("$a;; Ai", SubstitutionProcedures.Substitute ("$a;; $a$i;;", "$", ";;", n => Vars [n.Split ('$') [0]] + n.Split ('$') [1], ";", "$"));
			Assert.Equal ("no vars", SubstitutionProcedures.Substitute ("no vars", "$", ";", n => "?"));
		}

		[Theory]
		[InlineData ("5 == 5", true)]
		[InlineData ("10 > 9", true)]
		[InlineData ("'b a' > 'a b'", true)]
		[InlineData ("abc != abd", true)]
		[InlineData ("abc = abc && 1 >= 2", false)]
		[InlineData ("abc = abd || (1 <= 2 and !(x == y))", true)]
		[InlineData ("", false)]
		[InlineData ("false", false)]
		[InlineData ("yes", true)]
		public void EvaluateBooleanExpression (string expression, bool expected)
		{
			Assert.Equal (expected, ExpressionsEngine.EvaluateBooleanExpression (expression));
		}

		[Fact]
		public void TryParseDate_WithAndWithoutYear ()
		{
			Assert.True (TimeConversionProcedures.TryParseString ("2024-02-29", out int? y, out int m, out int d));
			Assert.Equal ((2024, 2, 29), (y.Value, m, d));
			Assert.True (TimeConversionProcedures.TryParseString ("12/25", out y, out m, out d));
			Assert.Equal ((null, 12, 25), (y, m, d));
			Assert.False (TimeConversionProcedures.TryParseString ("2023-02-29", out y, out m, out d));
			Assert.False (TimeConversionProcedures.TryParseString ("tomorrow", out y, out m, out d));
		}
	}
}
