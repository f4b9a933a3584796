/*
 * A folder entry returned as JSON; HasSubFolder tells whether it has child folders.
 */
namespace bosxixi.ScorpioPlayer.Core
{
	public class ScorpioServerFolder
	{
		public string Name { get; set; }
		public string FullName { get; set; }
		public bool HasSubFolder { get; set; }
	}
}
