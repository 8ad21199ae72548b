/*
 * Converts the closed captions of a .dvr-ms recording into a SubRip (.srt) file written beside it.
 * The path and an optional delay in milliseconds come from the arguments, or else from the media
 * that is currently playing. The parser returns the captions, and each caption is shifted by the
 * delay. Captions are written one step behind: each is emitted only when the next one arrives, so
 * its end time can depend on when that next caption starts. The previous caption and its clear
 * timecode carry over between iterations, and the last caption is written after the loop.
 */
using System;
using System.Reflection;
using System.IO;
using System.Text;
using Toub.DirectShow;
using Toub.MediaCenter.Dvrms.ClosedCaptions;

namespace Toub.MediaCenter.Tools
{
	//
	// Class to extract the closed captions of a given .dvr-ms file.
	sealed class ExtractClosedCaptions
	{
		private static void Main(string[] args)
		{
			string filePath;
			// A delay of 0 leaves every timecode unchanged. A negative delay moves captions
			// earlier.
			int intClosedCaptionTimeDelay = 0;
			// Counts the captions read so far. It also supplies the SRT entry numbers, which start
			// at 1.
			int intClosedCaptionIndex = 0;
			
			//
			// Making sure we received the good parameters
			if (args.Length == 1)
			{
				filePath = args[0];
			}
			else if (args.Length == 2)
			{
				filePath = args[0];
				// Convert.ToInt16 limits the delay to -32768..32767 ms. Text that is not a number
				// throws FormatException, and a value outside that range throws OverflowException.
				intClosedCaptionTimeDelay = Convert.ToInt16(args[1]);
			}
			else
			{
				//
				// If we received some invalid parameters, we'll assume
				// that the user wants to extract the CCs of the currently
				// played DVR-MS file.
				filePath = MceGraph.GetCurrentMediaInfo().Name;
			}
			// With no path or a file that does not exist, only the usage line is printed and no
			// .srt is created.
			if (filePath == null || !File.Exists(filePath))
			{
				Console.WriteLine("usage: {0} file1.dvr-ms [delay in milliseconds]", Assembly.GetEntryAssembly().GetName().Name);
			}
			else
			{
				//
				// Parsing the file
				NtscClosedCaptionsParser cp = new NtscClosedCaptionsParser(filePath);
				cp.LoadFromCache = true;
				cp.StoreToCache = true;
				ClosedCaptionCollection captions = cp.GetCaptions();		// Retrieves Closed Captions

                //
                // Re-writing the CC Collection into an SRT file
                string strSrtFilePath = Path.ChangeExtension(filePath, ".srt");
                // Passing false for append overwrites any existing .srt of the same name.
                using (StreamWriter winSRT = new StreamWriter(strSrtFilePath, false, Encoding.UTF8))
                {
                    // Holds the clear time of the caption read just before the current one.
                    TimeSpan previousCCClearTimecode = TimeSpan.Zero;
                    TimeSpan closedCaptionTimeDelay = new TimeSpan(0, 0, 0, 0, intClosedCaptionTimeDelay);
                    // This placeholder is never written, because output starts only when the
                    // second caption is read.
                    NtscClosedCaption previousNtscClosedCaption = new NtscClosedCaption();

                    foreach (NtscClosedCaption ntscClosedCaption in captions)
                    {
                        // All three timecodes get the same shift, so the gaps between them stay
                        // the same.
                        ntscClosedCaption.StartTimecode = ntscClosedCaption.StartTimecode + closedCaptionTimeDelay;
                        ntscClosedCaption.DisplayTimecode = ntscClosedCaption.DisplayTimecode + closedCaptionTimeDelay;
                        ntscClosedCaption.ClearTimecode = ntscClosedCaption.ClearTimecode + closedCaptionTimeDelay;

                        intClosedCaptionIndex++;

                        //
                        // If we have more then one CC
                        if (intClosedCaptionIndex > 1)
                        {
                            // Each timecode becomes hours:minutes:seconds,milliseconds. For
                            // example, 1 min 5.042 s gives 00:01:05,042.
                            string ccStartTimeCode = String.Concat(previousNtscClosedCaption.StartTimecode.Hours.ToString("00"), ":",
                                    previousNtscClosedCaption.StartTimecode.Minutes.ToString("00"), ":",
                                    previousNtscClosedCaption.StartTimecode.Seconds.ToString("00"), ",",
                                    previousNtscClosedCaption.StartTimecode.Milliseconds.ToString("000"));

                            string ccDisplayTimecode = String.Concat(previousNtscClosedCaption.DisplayTimecode.Hours.ToString("00"), ":",
                                    previousNtscClosedCaption.DisplayTimecode.Minutes.ToString("00"), ":",
                                    previousNtscClosedCaption.DisplayTimecode.Seconds.ToString("00"), ",",
                                    previousNtscClosedCaption.DisplayTimecode.Milliseconds.ToString("000"));

                            string ccClearTimecode = String.Concat(previousNtscClosedCaption.ClearTimecode.Hours.ToString("00"), ":",
                                    previousNtscClosedCaption.ClearTimecode.Minutes.ToString("00"), ":",
                                    previousNtscClosedCaption.ClearTimecode.Seconds.ToString("00"), ",",
                                    previousNtscClosedCaption.ClearTimecode.Milliseconds.ToString("000"));

                            //
                            // Writing the CC in an SRT style.
                            winSRT.WriteLine("{0}", intClosedCaptionIndex - 1);
                            // If the previous caption has not cleared by the time this one starts,
                            // the previous caption ends at its display time instead of its clear
                            // time. For example, a clear time of 00:00:05,000 and a next start of
                            // 00:00:04,500 select the display time.
                            if (previousCCClearTimecode >= ntscClosedCaption.StartTimecode)
                            {
                                // The format part of {0} has no effect on a string argument, so
                                // the line reads "start --> end".
                                winSRT.WriteLine("{0: (###) } --> {1}", ccStartTimeCode, ccDisplayTimecode);
                            }
                            else
                            {
                                winSRT.WriteLine("{0: (###) } --> {1}", ccStartTimeCode, ccClearTimecode);
                            }
                            // The text is written on its own line, and the empty line after it
                            // separates SRT entries.
                            winSRT.WriteLine("{0}", previousNtscClosedCaption.Text);
                            winSRT.WriteLine();
                        }
                        // Kept for the next iteration, which is when this caption gets written.
                        previousNtscClosedCaption = ntscClosedCaption;
                        previousCCClearTimecode = ntscClosedCaption.ClearTimecode;
                    }
                    
                    //
                    // Writing the last closed caption
                    // (a recording without captions gives an empty .srt)
                    if (intClosedCaptionIndex == 0)
                    {
                        return;
                    }
                    
                    string strLastCCStartTimecode = String.Concat(previousNtscClosedCaption.StartTimecode.Hours.ToString("00"), ":",
                            previousNtscClosedCaption.StartTimecode.Minutes.ToString("00"), ":",
                            previousNtscClosedCaption.StartTimecode.Seconds.ToString("00"), ",",
                            previousNtscClosedCaption.StartTimecode.Milliseconds.ToString("000"));

                    string strLastCCDisplayTimecode = String.Concat(previousNtscClosedCaption.DisplayTimecode.Hours.ToString("00"), ":",
                            previousNtscClosedCaption.DisplayTimecode.Minutes.ToString("00"), ":",
                            previousNtscClosedCaption.DisplayTimecode.Seconds.ToString("00"), ",",
                            previousNtscClosedCaption.DisplayTimecode.Milliseconds.ToString("000"));

                    string strLastClearTimecode = String.Concat(previousNtscClosedCaption.ClearTimecode.Hours.ToString("00"), ":",
                            previousNtscClosedCaption.ClearTimecode.Minutes.ToString("00"), ":",
                            previousNtscClosedCaption.ClearTimecode.Seconds.ToString("00"), ",",
                            previousNtscClosedCaption.ClearTimecode.Milliseconds.ToString("000"));

                    // After the loop, the counter equals the total number of captions, so the last
                    // entry number matches it.
                    winSRT.WriteLine("{0}", intClosedCaptionIndex);
                    // No caption follows the last one, so it ends at its clear time unless that lies
                    // before its own start.
                    if (previousCCClearTimecode < previousNtscClosedCaption.StartTimecode)
                    {
                        winSRT.WriteLine("{0: (###) } --> {1}", strLastCCStartTimecode, strLastCCDisplayTimecode);
                    }
                    else
                    {
                        winSRT.WriteLine("{0: (###) } --> {1}", strLastCCStartTimecode, strLastClearTimecode);
                    }
                    winSRT.WriteLine("{0}", previousNtscClosedCaption.Text);
                    winSRT.WriteLine();
                }
			}
		}
	}
}
