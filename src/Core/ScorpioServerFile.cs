/*
 * A file entry exchanged as JSON; requests may fill only some of its properties.
 */
namespace bosxixi.ScorpioPlayer.Core
{
	public class ScorpioServerFile
	{
		public string Name { get; set; }
		public string FileType { get; set; }
		public string ContentType { get; set; }
		public string Folder { get; set; }
		public string FullName { get; set; }
	}
}
