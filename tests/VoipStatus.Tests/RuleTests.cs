using System;
using System.Drawing;
using SeldaLix.VoipStatus;
using SeldaLix.VoipStatus.Controllers;
using SeldaLix.VoipStatus.Models;
using Xunit;

namespace SeldaLix.Tests.VoipStatus
{
	public class RuleTests
	{
		[Theory]
		[InlineData ("3,5", 3.5)]
		[InlineData ("3.5", 3.5)]
		[InlineData ("-0,25", -0.25)]
		public void DoubleExParsesACommaOrADot (string text, double expected)
		{
			Assert.Equal (expected, DoubleEx.Parse (text));
			Assert.Equal (expected, DoubleEx.ParseNullable (text));
		}

		[Fact]
		public void DoubleExFailsOnGroupedThousandsAndGivesNullOrFalseForBadText ()
		{
			Assert.Throws<FormatException> (() => DoubleEx.Parse ("1,000.5"));
			Assert.False (DoubleEx.TryParse (null, out double d));
			Assert.Equal (0.0, d);
			Assert.Null (DoubleEx.ParseNullable ("abc"));
			Assert.Null (DoubleEx.ParseNullable (""));
			Assert.Equal ("", ((double?) null).ToStringEx ());
			Assert.Equal ("2.5", ((double?) 2.5).ToStringEx ());
		}

		[Theory]
		[InlineData (4.1, "#00FF80")] // green at and above 4.1
		[InlineData (4.5, "#00FF80")]
		[InlineData (3.0, "#FF0080")] // red at and below 3.0
		[InlineData (2.0, "#FF0080")]
		public void MosColoursRunFromGreenAt41ToRedAt30 (double mos, string css)
		{
			Assert.Equal (css, ColorConversionProcedures.ColorToCssColor (ColorConversionProcedures.G107MOSToColor (mos)));
		}

		[Fact]
		public void ColourScaleMidpointsAndNoValue ()
		{
			Assert.Equal (Color.FromArgb (255, 173, 255, 128), ColorConversionProcedures.ValueToColor (0.25));
			Assert.Equal (Color.FromArgb (255, 255, 127, 128), ColorConversionProcedures.ValueToColor (0.75));
			Assert.Equal ("#FF7F80", ColorConversionProcedures.ColorToCssColor (ColorConversionProcedures.ValueToColor (0.75)));
			Assert.Equal ("#00FF80", ColorConversionProcedures.ColorToCssColor (ColorConversionProcedures.ConfidenceScoreToColor (100)));
			Assert.Equal ("#FF0080", ColorConversionProcedures.ColorToCssColor (ColorConversionProcedures.ConfidenceScoreToColor (95)));
			Assert.Equal ("none", ColorConversionProcedures.ColorToCssColor (ColorConversionProcedures.G107MOSToColor (null)));
			Assert.Equal ("none", ColorConversionProcedures.ColorToCssColor (ColorConversionProcedures.ResponseDelayMsToColor (null)));
		}

		[Fact]
		public void ContinuousTestStatusColour ()
		{
			var online = DateTime.UtcNow;
			Func<TestNode, string> css = ContinousMonitoringReportsHandlerController.GetContinuousTestStatusColorCss;
			Assert.Equal ("none", css (new TestNode { Enabled = false, LastTimeReceivedApiRequest_ServerTimeUtc = online }));
			Assert.Equal ("#FF0080", css (new TestNode { LastTimeReceivedApiRequest_ServerTimeUtc = online.AddSeconds (-121) }));
			Assert.Equal ("#00FF80", css (new TestNode { LastTimeReceivedApiRequest_ServerTimeUtc = online, AvScore = 99, ContinuousTestScoreThreshold = 98 }));
			Assert.Equal ("#FF0080", css (new TestNode { LastTimeReceivedApiRequest_ServerTimeUtc = online, AvScore = 97, ContinuousTestScoreThreshold = 98 }));
			Assert.Equal ("#FF0080", css (new TestNode { LastTimeReceivedApiRequest_ServerTimeUtc = online, DelayMs = 2500, ContinuousTestTimeoutThresholdS = 2 }));
		}
	}
}
