// Stand-in for Media Center's DirectShow playback graph, which is Windows only. The recording
// that plays now is the full path in the environment variable MCE_CURRENT_MEDIA; when that is
// unset, nothing plays and Name is null.
using System;

namespace Toub.DirectShow
{
	public static class MceGraph
	{
		public sealed class MediaInfo
		{
			public string Name;
		}

		public static MediaInfo GetCurrentMediaInfo()
		{
			MediaInfo info = new MediaInfo();
			info.Name = Environment.GetEnvironmentVariable("MCE_CURRENT_MEDIA");
			return info;
		}
	}
}
