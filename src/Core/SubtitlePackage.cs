/*
 * One subtitle file returned as JSON: its name and Base64-encoded content.
 */
namespace bosxixi.ScorpioPlayer.Core
{
	public class SubtitlePackage
	{
		public string Base64 { get; set; }
		public string Name { get; set; }
	}
}
