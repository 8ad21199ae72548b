using System.Collections.Generic;

namespace Toub.MediaCenter.Dvrms.ClosedCaptions
{
	//
	// The closed captions of a recording, in the order in which they were shown.
	public sealed class ClosedCaptionCollection : List<NtscClosedCaption>
	{
	}
}
