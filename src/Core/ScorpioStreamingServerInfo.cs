/*
 * The Echo reply, sent as JSON holding Version and Platform.
 */
namespace bosxixi.ScorpioPlayer.Core
{
	public class ScorpioStreamingServerInfo
	{
		public int Version { get; set; }
		public string Platform { get; set; }
	}
}
