/*
 * Runs the caption extractor end to end through its entry point, then checks the decoder's rules
 * one at a time. Each test writes a throwaway recording in the stub's text format, one
 * "milliseconds hexpair" sample a line. It then either runs the program and reads the .srt written
 * beside the recording, or decodes with NtscClosedCaptionsParser and compares texts and times. The
 * sample bytes carry parity bits, which the parser masks off, so 94 20 is the control pair 0x14
 * 0x20.
 */
using System;
using System.IO;
using Toub.MediaCenter.Dvrms.ClosedCaptions;
using Xunit;

namespace Toub.MediaCenter.Tools.Tests
{
	// The program run as a user runs it, through its entry point.
	public class ExtractClosedCaptionsTests
	{
		// Two pop-on captions, with parity bits and repeated control codes, as in the README.
		private static readonly string[] TwoCaptions =
		{
			"1000 9420", "1033 9420", "1067 9470", "1100 c8e5", "1133 ecec", "1167 ef80", "1200 942f", "1233 942f",
			"3000 9420", "3033 9470", "3067 57ef", "3100 f2ec", "3133 6480", "3167 942c", "3200 942f", "5000 942c",
		};

		private static string Run(params string[] args)
		{
			StringWriter output = new StringWriter();
			TextWriter console = Console.Out;
			// Console output is captured so the usage text can be asserted, and the finally puts
			// the real writer back even when the entry point throws.
			Console.SetOut(output);
			try
			{
				typeof(NtscClosedCaption).Assembly.EntryPoint.Invoke(null, new object[] { args });
			}
			finally
			{
				Console.SetOut(console);
			}
			return output.ToString();
		}

		[Fact]
		public void WritesTheSrtBesideTheRecordingShiftedByTheDelay()
		{
			string recording = NtscClosedCaptionsParserTests.Recording(TwoCaptions);
			string srt = Path.ChangeExtension(recording, ".srt");

			Run(recording);
			Assert.Equal(new[] { "1", "00:00:01,100 --> 00:00:01,200", "Hello", "", "2", "00:00:03,067 --> 00:00:05,000", "World", "" },
				File.ReadAllLines(srt));

			// The second argument is a delay in milliseconds, so every expected time is 1500 ms
			// later than in the first run: 1,100 becomes 2,600.
			Run(recording, "1500");
			Assert.Equal(new[] { "1", "00:00:02,600 --> 00:00:02,700", "Hello", "", "2", "00:00:04,567 --> 00:00:06,500", "World", "" },
				File.ReadAllLines(srt));
		}

		[Fact]
		public void WithNoArgumentsExtractsTheRecordingPlayingNow()
		{
			string recording = NtscClosedCaptionsParserTests.Recording(TwoCaptions);
			Environment.SetEnvironmentVariable("MCE_CURRENT_MEDIA", recording);
			try
			{
				Run();
			}
			finally
			{
				Environment.SetEnvironmentVariable("MCE_CURRENT_MEDIA", null);
			}
			Assert.Contains("World", File.ReadAllText(Path.ChangeExtension(recording, ".srt")));
		}

		[Fact]
		public void PrintsUsageWhenNothingPlaysOrTheRecordingIsMissing()
		{
			Assert.StartsWith("usage: ", Run());

			string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dvr-ms");
			Assert.StartsWith("usage: ", Run(missing));
			Assert.False(File.Exists(Path.ChangeExtension(missing, ".srt")));
		}
	}

	// The decoding rules and the cache that the program rests on.
	public class NtscClosedCaptionsParserTests
	{
		internal static string Recording(params string[] samples)
		{
			// A fresh GUID folder per recording keeps its .cc cache and .srt apart from every
			// other test's files.
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			string recording = Path.Combine(folder, "x.dvr-ms");
			File.WriteAllLines(recording, samples);
			return recording;
		}

		private static ClosedCaptionCollection Decode(params string[] samples)
		{
			// Both cache flags default to false, so this decodes afresh and writes no cache.
			return new NtscClosedCaptionsParser(Recording(samples)).GetCaptions();
		}

		private static void AssertCaption(NtscClosedCaption caption, string text, int start, int display, int clear)
		{
			Assert.Equal(text, caption.Text);
			Assert.Equal(TimeSpan.FromMilliseconds(start), caption.StartTimecode);
			Assert.Equal(TimeSpan.FromMilliseconds(display), caption.DisplayTimecode);
			Assert.Equal(TimeSpan.FromMilliseconds(clear), caption.ClearTimecode);
		}

		[Fact]
		public void TheCacheServesUntilTheRecordingIsNewer()
		{
			string recording = Recording("100 1420", "133 4f6c", "167 6400", "200 142f");
			NtscClosedCaptionsParser parser = new NtscClosedCaptionsParser(recording);
			parser.LoadFromCache = true;
			parser.StoreToCache = true;
			Assert.Equal("Old", Assert.Single(parser.GetCaptions()).Text);

			File.WriteAllLines(recording, new[] { "100 1420", "133 4e65", "167 7700", "200 142f" });
			DateTime cached = File.GetLastWriteTimeUtc(recording + ".cc");
			// The rewritten recording is dated before the cache, so the cache counts as current
			// and "Old" comes back with its stored times.
			File.SetLastWriteTimeUtc(recording, cached.AddHours(-1));
			AssertCaption(Assert.Single(parser.GetCaptions()), "Old", 133, 200, 200);

			File.SetLastWriteTimeUtc(recording, cached.AddHours(1));
			Assert.Equal("New", Assert.Single(parser.GetCaptions()).Text);
		}

		[Fact]
		public void RollUpLinesEndAtCarriageReturnEraseOrTheLastSample()
		{
			ClosedCaptionCollection captions = Decode(
				"100 1425", "133 1470", "167 4f6e", "200 6500", "233 142d",
				"267 5477", "300 6f00", "333 142c",
				"400 5468", "433 7265", "467 6500");
			// One ends at the carriage return at 233, and Two at the erase at 333, which clears
			// both. Three has no closing code, so it is shown and cleared at the last sample, 467.
			Assert.Equal(3, captions.Count);
			AssertCaption(captions[0], "One", 167, 233, 333);
			AssertCaption(captions[1], "Two", 267, 333, 333);
			AssertCaption(captions[2], "Three", 400, 467, 467);
		}

		[Fact]
		public void RepeatedControlCodesAndChannel2AreIgnored()
		{
			ClosedCaptionCollection captions = Decode(
				"100 1420", "133 1420", "167 4869", "200 142f", "233 142f", "267 142f",
				"300 1c20", "333 5858", "367 1c2f", "400 1420", "433 4f4b", "467 142f");
			Assert.Equal(2, captions.Count);
			// 142f at 233 repeats and is dropped, but the third at 267 clears Hi. 1c20 selects
			// channel 2, so XX and 1c2f are ignored until 1420.
			AssertCaption(captions[0], "Hi", 167, 200, 267);
			AssertCaption(captions[1], "OK", 433, 467, 467);
		}

		[Fact]
		public void BackspaceDropsACharacterAndEraseNonDisplayedMemoryACaption()
		{
			ClosedCaptionCollection captions = Decode(
				"100 1420", "133 4162", "167 6300", "200 1421", "233 142f",
				"267 5a7a", "300 142e", "333 4f6b", "367 142f");
			Assert.Equal(2, captions.Count);
			Assert.Equal("Ab", captions[0].Text);
			// 0x14 0x21 deletes c from Abc, and 0x14 0x2E drops the unshown Zz, so Ok starts at
			// 333.
			AssertCaption(captions[1], "Ok", 333, 367, 367);
		}

		[Fact]
		public void PreamblesBreakRowsAndCharactersMapToTheirGlyphs()
		{
			ClosedCaptionCollection captions = Decode(
				"100 1420", "133 1440", "167 2a5c", "200 5e5f", "233 6000", "267 1460",
				"300 7b7c", "333 7d7e", "367 7f00", "400 1130", "433 113f", "467 1120", "500 4100", "533 142f");
			// The first preamble adds no newline because the text is still empty. 0x11 0x30 and
			// 0x11 0x3F are the first and last special characters, and 0x11 0x20 is a space.
			Assert.Equal("áéíóú\nç÷Ññ█®û A", Assert.Single(captions).Text);
		}
	}
}
