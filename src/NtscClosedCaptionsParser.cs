using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Toub.DirectShow;

namespace Toub.MediaCenter.Dvrms.ClosedCaptions
{
	//
	// Decodes the NTSC line 21 closed captions (EIA-608, field 1, channel CC1) of a .dvr-ms file.
	public sealed class NtscClosedCaptionsParser
	{
		// Standard characters that are not ASCII: the code of each, then what it stands for.
		private const string NonAsciiCodes = "*\\^_`{|}~\u007F";
		private const string NonAsciiCharacters = "áéíóúç÷Ññ█";
		// Special characters, 0x11 0x30 to 0x11 0x3F.
		private const string SpecialCharacters = "®°½¿™¢£♪à èâêîôû";

		private readonly string filePath;

		public NtscClosedCaptionsParser(string filePath)
		{
			this.filePath = filePath;
		}

		// Whether GetCaptions returns the captions of the cache file when it is up to date.
		public bool LoadFromCache { get; set; }

		// Whether GetCaptions writes the cache file after decoding.
		public bool StoreToCache { get; set; }

		public ClosedCaptionCollection GetCaptions()
		{
			string cachePath = filePath + ".cc";
			if (LoadFromCache && File.Exists(cachePath) && File.GetLastWriteTimeUtc(cachePath) >= File.GetLastWriteTimeUtc(filePath))
			{
				return ReadCache(cachePath);
			}
			ClosedCaptionCollection captions = Decode();
			if (StoreToCache)
			{
				WriteCache(cachePath, captions);
			}
			return captions;
		}

		private ClosedCaptionCollection Decode()
		{
			ClosedCaptionCollection captions = new ClosedCaptionCollection();
			List<NtscClosedCaption> shown = new List<NtscClosedCaption>();
			StringBuilder text = new StringBuilder();
			TimeSpan start = TimeSpan.Zero;
			TimeSpan time = TimeSpan.Zero;
			bool popOn = true;
			bool channel2 = false;
			int previousPair = -1;

			void Append(char c)
			{
				if (text.Length == 0)
				{
					start = time;
				}
				text.Append(c);
			}

			void AppendStandard(int code)
			{
				int index = NonAsciiCodes.IndexOf((char)code);
				Append(index < 0 ? (char)code : NonAsciiCharacters[index]);
			}

			// The caption being built is shown whole now.
			void Show()
			{
				string caption = text.ToString().Trim();
				text.Clear();
				if (caption.Length > 0)
				{
					NtscClosedCaption ntscClosedCaption = new NtscClosedCaption();
					ntscClosedCaption.StartTimecode = start;
					ntscClosedCaption.DisplayTimecode = time;
					ntscClosedCaption.Text = caption;
					captions.Add(ntscClosedCaption);
					shown.Add(ntscClosedCaption);
				}
			}

			// Every caption on the screen leaves it now.
			void Clear()
			{
				foreach (NtscClosedCaption ntscClosedCaption in shown)
				{
					ntscClosedCaption.ClearTimecode = time;
				}
				shown.Clear();
			}

			foreach (var sample in StreamBufferSource.ReadClosedCaptionSamples(filePath))
			{
				time = sample.Time;
				int first = sample.First & 0x7F;
				int second = sample.Second & 0x7F;
				int pair = (first << 8) | second;

				//
				// A control code is sent twice; the repeat is ignored, a third counts again.
				if (first >= 0x10 && first <= 0x1F && pair == previousPair)
				{
					previousPair = -1;
					continue;
				}
				previousPair = pair;

				if (first >= 0x18 && first <= 0x1F)
				{
					channel2 = true;
				}
				else if (first >= 0x20)
				{
					if (!channel2)
					{
						AppendStandard(first);
						if (second != 0)
						{
							AppendStandard(second);
						}
					}
				}
				else if (first >= 0x10)
				{
					channel2 = false;
					if (second >= 0x40)
					{
						// Preamble address code: a new row.
						if (text.Length > 0)
						{
							text.Append('\n');
						}
					}
					else if (first == 0x11 && second >= 0x20)
					{
						// A mid-row code is a space; from 0x30 on, a special character.
						Append(second < 0x30 ? ' ' : SpecialCharacters[second - 0x30]);
					}
					else if (first == 0x14)
					{
						switch (second)
						{
							case 0x20:
								popOn = true;
								break;
							case 0x25:
							case 0x26:
							case 0x27:
							case 0x29:
								popOn = false;
								break;
							case 0x21:
								if (text.Length > 0)
								{
									text.Length--;
								}
								break;
							case 0x2C:
								if (!popOn)
								{
									Show();
								}
								Clear();
								break;
							case 0x2D:
								if (!popOn)
								{
									Show();
								}
								break;
							case 0x2E:
								if (popOn)
								{
									text.Clear();
								}
								break;
							case 0x2F:
								Clear();
								Show();
								break;
						}
					}
				}
			}

			//
			// The samples end: a roll-up or paint-on caption is finished, and all are cleared.
			if (!popOn)
			{
				Show();
			}
			Clear();
			return captions;
		}

		private static ClosedCaptionCollection ReadCache(string cachePath)
		{
			ClosedCaptionCollection captions = new ClosedCaptionCollection();
			using (BinaryReader reader = new BinaryReader(File.OpenRead(cachePath)))
			{
				for (int count = reader.ReadInt32(); count > 0; count--)
				{
					NtscClosedCaption ntscClosedCaption = new NtscClosedCaption();
					ntscClosedCaption.StartTimecode = new TimeSpan(reader.ReadInt64());
					ntscClosedCaption.DisplayTimecode = new TimeSpan(reader.ReadInt64());
					ntscClosedCaption.ClearTimecode = new TimeSpan(reader.ReadInt64());
					ntscClosedCaption.Text = reader.ReadString();
					captions.Add(ntscClosedCaption);
				}
			}
			return captions;
		}

		private static void WriteCache(string cachePath, ClosedCaptionCollection captions)
		{
			using (BinaryWriter writer = new BinaryWriter(File.Create(cachePath)))
			{
				writer.Write(captions.Count);
				foreach (NtscClosedCaption ntscClosedCaption in captions)
				{
					writer.Write(ntscClosedCaption.StartTimecode.Ticks);
					writer.Write(ntscClosedCaption.DisplayTimecode.Ticks);
					writer.Write(ntscClosedCaption.ClearTimecode.Ticks);
					writer.Write(ntscClosedCaption.Text);
				}
			}
		}
	}
}
