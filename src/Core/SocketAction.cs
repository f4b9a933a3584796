namespace bosxixi.ScorpioPlayer.Core
{
	// The word a client sends to ask for an action; 0 ends the session.
	public enum SocketAction
	{
		Echo = 1,
		FileSeek = 2,
		GetFileContentLength = 3,
		GetContentFromFile = 4,
		GetContentFromFileMedia = 5,
		GetMediaFileList = 6,
		MediaFileOpen = 7,
		OpenSubtitleFile = 8,
		GetVideoFolderList = 9,
		GetVideoSubFolderList = 10,
		GetFolderList = 11
	}
}
