// Stand-in for DirectShow's Stream Buffer Source filter, which on Windows reads the line 21
// samples out of a .dvr-ms file. This machine has no DirectShow, so this reads a recording
// written as text instead: one sample a line, its time in milliseconds from the start, a space,
// and its two bytes as four hex digits (for example "1000 9420"). Blank lines are skipped.
// It does not read a real .dvr-ms (ASF) file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Toub.DirectShow
{
	public static class StreamBufferSource
	{
		// The line 21 samples of the recording, in order.
		public static IEnumerable<(TimeSpan Time, byte First, byte Second)> ReadClosedCaptionSamples(string filePath)
		{
			foreach (string line in File.ReadLines(filePath))
			{
				string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length == 0)
				{
					continue;
				}
				int pair = int.Parse(parts[1], NumberStyles.HexNumber);
				yield return (TimeSpan.FromMilliseconds(long.Parse(parts[0])), (byte)(pair >> 8), (byte)pair);
			}
		}
	}
}
