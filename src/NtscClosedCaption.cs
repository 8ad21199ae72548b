using System;

namespace Toub.MediaCenter.Dvrms.ClosedCaptions
{
	//
	// One closed caption: its text and when it was started, shown whole and cleared.
	public sealed class NtscClosedCaption
	{
		public TimeSpan StartTimecode { get; set; }
		public TimeSpan DisplayTimecode { get; set; }
		public TimeSpan ClearTimecode { get; set; }
		public string Text { get; set; }
	}
}
