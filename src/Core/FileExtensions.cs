using System;
using System.Linq;

namespace bosxixi.ScorpioPlayer.Core
{
	// Rules on a file extension as FileInfo.Extension gives it: with its dot, in any case.
	public static class FileExtensions
	{
		static readonly string[] subtitleTypes = { ".srt", ".ass", ".ssa", ".sub", ".vtt" };
		static readonly string[] videoTypes = { ".mp4", ".m4v", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".ts", ".mpg", ".mpeg" };

		public static bool IsSubtitleType(this string extension)
		{
			return subtitleTypes.Contains(extension, StringComparer.OrdinalIgnoreCase);
		}

		public static string GetContentType(this string extension)
		{
			if (extension.IsSubtitleType())
			{
				return "subtitle";
			}
			if (videoTypes.Contains(extension, StringComparer.OrdinalIgnoreCase))
			{
				return "video";
			}
			return "other";
		}
	}
}
