/*
 * End-to-end tests that run the built server as a child process over a temporary folder and talk
 * to it over TCP. Each test gets a fresh folder from the constructor, calls Start with arguments,
 * environment values or stdin answers, then Connect, which waits for the ready line before opening
 * the socket. Requests are a 4-byte big-endian action word, sometimes followed by a
 * length-prefixed string; replies come back as length-prefixed JSON or raw bytes. Send, Ask, Read
 * and Open need the reader and writer that Connect creates, and Dispose kills the process tree and
 * deletes the folder.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using bosxixi.ScorpioPlayer.Core;
using MiscUtil.IO;
using Newtonsoft.Json;
using Xunit;

namespace ScorpioMediaServer.Tests
{
	// Starts the built program on a temp folder, as a user starts it, and speaks to it over the protocol.
	public class ServerTests : IDisposable
	{
		readonly string root = Directory.CreateTempSubdirectory().FullName;
		/// <summary>
		/// Kept as a string because it goes into arguments, environment values and stdin text.
		/// </summary>
		readonly string port = FreePort().ToString();
		/// <summary>
		/// Byte n holds the value n, so a read at offset 95 must return 95 to 99.
		/// </summary>
		readonly byte[] movie = Enumerable.Range(0, 100).Select(c => (byte)c).ToArray();
		Process server;
		TcpClient client;
		BinaryReader2 reader;
		BinaryWriter2 writer;

		/// <summary>
		/// Root holds a video, two subtitles named after it, an unrelated subtitle and a text file;
		/// Shows has one subfolder and Empty has none.
		/// </summary>
		public ServerTests()
		{
			File.WriteAllBytes(Path.Combine(root, "movie.mp4"), movie);
			File.WriteAllText(Path.Combine(root, "movie.srt"), "srt");
			File.WriteAllText(Path.Combine(root, "movie.en.vtt"), "vtt");
			File.WriteAllText(Path.Combine(root, "movie.txt"), "notes");
			File.WriteAllText(Path.Combine(root, "other.srt"), "other");
			Directory.CreateDirectory(Path.Combine(root, "Shows", "Season1"));
			Directory.CreateDirectory(Path.Combine(root, "Empty"));
			// The upper-case extension checks that the content type is matched regardless of case.
			File.WriteAllText(Path.Combine(root, "Shows", "ep1.MKV"), "episode");
			File.WriteAllText(Path.Combine(root, "Shows", "ep1.srt"), "ep srt");
			File.WriteAllText(Path.Combine(root, "Shows", "notes.txt"), "notes");
		}

		public void Dispose()
		{
			client?.Dispose();
			if (server != null && !server.HasExited)
			{
				// Kill(true) takes the whole process tree, since the dotnet host runs the server.
				server.Kill(true);
			}
			server?.Dispose();
			Directory.Delete(root, true);
		}

		static int FreePort()
		{
			// Port 0 lets the OS pick a free port, which is read back and released.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int free = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return free;
		}

		void Start(string[] arguments, IDictionary<string, string> environment = null)
		{
			// Runs the server assembly copied next to the tests, with stdin and stdout redirected.
			var info = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "ScorpioMediaServer.dll") }.Concat(arguments))
			{
				RedirectStandardInput = true,
				RedirectStandardOutput = true
			};
			// Inherited SMS_ variables are removed, so only the values a test passes reach the
			// server.
			foreach (var name in new[] { "SMS_IP", "SMS_PORT", "SMS_PATH" })
			{
				info.Environment.Remove(name);
				if (environment != null && environment.ContainsKey(name))
				{
					info.Environment[name] = environment[name];
				}
			}
			server = Process.Start(info);
		}

		string Connect()
		{
			// Any prompt answers are already written, so closing stdin makes a further read by the
			// server see end of input.
			server.StandardInput.Close();
			var output = new StringBuilder();
			string line;
			while ((line = server.StandardOutput.ReadLine()) != "waiting for connection...")
			{
				// A null line means the server closed its output before becoming ready; its
				// printed text explains why.
				Assert.True(line != null, "the server ended: " + output);
				output.AppendLine(line);
			}
			client = new TcpClient("127.0.0.1", int.Parse(port)) { ReceiveTimeout = 10000 };
			reader = new BinaryReader2(client.GetStream());
			writer = new BinaryWriter2(client.GetStream());
			return output.ToString();
		}

		void StartAndConnect()
		{
			Start(new[] { "127.0.0.1", port, root });
			Connect();
		}

		/// <summary>
		/// Writes the word raw and big-endian: Echo, which is 1, goes out as 00 00 00 01.
		/// </summary>
		void Send(uint word)
		{
			var bytes = new byte[4];
			BinaryPrimitives.WriteUInt32BigEndian(bytes, word);
			writer.Write(bytes);
		}

		/// <summary>
		/// Reads exactly one length-prefixed UTF-8 reply and deserializes it into T.
		/// </summary>
		T Ask<T>(SocketAction action, string text = null)
		{
			Send((uint)action);
			if (text != null)
			{
				writer.Write(text);
			}
			int length = 0;
			return JsonConvert.DeserializeObject<T>(reader.ReadString(ref length));
		}

		byte[] Read(uint length)
		{
			Send((uint)SocketAction.GetContentFromFile);
			Send(length);
			// ReadBytes can return fewer bytes if the connection ends early.
			return reader.ReadBytes((int)length);
		}

		void AssertSessionClosed()
		{
			// A read of zero bytes means the server closed the connection.
			Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
		}

		/// <summary>
		/// No reply is read after an open; the next request follows directly.
		/// </summary>
		void Open(ScorpioServerFile file)
		{
			Send((uint)SocketAction.MediaFileOpen);
			writer.Write(JsonConvert.SerializeObject(file));
		}

		[Theory]
		[InlineData("arguments")]
		[InlineData("environment")]
		[InlineData("environment without an address")]
		[InlineData("prompts")]
		public void StartsAndAnswersEcho(string way)
		{
			string address = "127.0.0.1";
			if (way == "arguments")
			{
				Start(new[] { "127.0.0.1", port, root });
			}
			else if (way == "environment")
			{
				Start(new string[0], new Dictionary<string, string> { { "SMS_IP", "127.0.0.1" }, { "SMS_PORT", port }, { "SMS_PATH", root } });
			}
			else if (way == "environment without an address")
			{
				// With no SMS_IP set, the server is expected to listen on all addresses.
				address = "0.0.0.0";
				Start(new string[0], new Dictionary<string, string> { { "SMS_PORT", port }, { "SMS_PATH", root } });
			}
			else
			{
				Start(new string[0]);
				// Prompt answers go in the order address, port, folder.
				server.StandardInput.WriteLine("127.0.0.1");
				server.StandardInput.WriteLine(port);
				server.StandardInput.WriteLine(root);
			}
			Assert.Contains("Start listening on port: " + address + ":" + port + " serving: " + root, Connect());

			Send((uint)SocketAction.Echo);
			int length = 0;
			Assert.Equal("{\"Version\":3,\"Platform\":\"Linux\"}", reader.ReadString(ref length));
		}

		[Fact]
		public void EndsOnAnAddressThatIsNoIp()
		{
			// ReadToEnd returns only once the server closes its output, so the whole output is
			// checked.
			Start(new[] { "not-an-ip", port, root });
			server.StandardInput.Close();
			string output = server.StandardOutput.ReadToEnd();

			Assert.True(server.WaitForExit(10000));
			Assert.Contains("An invalid IP address was specified.", output);
			Assert.DoesNotContain("waiting for connection...", output);
		}

		[Fact]
		public void BrowsesTheFolder()
		{
			StartAndConnect();

			var files = Ask<List<ScorpioServerFile>>(SocketAction.GetMediaFileList);
			// Only top-level files are listed, text files included; the order is not fixed, so
			// names are sorted.
			Assert.Equal(new[] { "movie.en.vtt", "movie.mp4", "movie.srt", "movie.txt", "other.srt" }, files.Select(c => c.Name).OrderBy(c => c));

			var folders = Ask<List<ScorpioServerFolder>>(SocketAction.GetVideoFolderList).OrderBy(c => c.Name);
			Assert.Equal(new[] { "Empty False", "Shows True" }, folders.Select(c => c.Name + " " + c.HasSubFolder));

			// The folder is given as a full path and only Season1 comes back.
			var subFolders = Ask<List<ScorpioServerFolder>>(SocketAction.GetVideoSubFolderList, Path.Combine(root, "Shows"));
			Assert.Equal(Path.Combine(root, "Shows", "Season1"), Assert.Single(subFolders).FullName);

			// A name relative to root and a full path give the same list, with Folder always the
			// relative name.
			foreach (var folder in new[] { "Shows", Path.Combine(root, "Shows") })
			{
				var list = Ask<List<ScorpioServerFile>>(SocketAction.GetFolderList, folder).OrderBy(c => c.Name);
				Assert.Equal(new[] { "ep1.MKV video", "ep1.srt subtitle", "notes.txt other" }, list.Select(c => c.Name + " " + c.ContentType));
				Assert.All(list, c => Assert.Equal("Shows", c.Folder));
			}

			Send((uint)SocketAction.GetVideoSubFolderList);
			// Asking for the parent of root gets no reply; the server closes the connection.
			writer.Write(Path.GetDirectoryName(root));
			AssertSessionClosed();
		}

		[Fact]
		public void OpensAndReadsAFile()
		{
			StartAndConnect();

			// A file can be named by Folder and Name, by FullName, or by Name alone within root.
			Open(new ScorpioServerFile { Folder = "Shows", Name = "ep1.MKV" });
			Assert.Equal("episode", Encoding.ASCII.GetString(Read(7)));
			Open(new ScorpioServerFile { FullName = Path.Combine(root, "Shows", "ep1.srt") });
			Assert.Equal("ep srt", Encoding.ASCII.GetString(Read(6)));

			Open(new ScorpioServerFile { Name = "movie.mp4" });
			Send((uint)SocketAction.GetFileContentLength);
			// The length comes back as an 8-byte big-endian number.
			Assert.Equal(100UL, reader.ReadUInt64());
			Assert.Equal(movie.Take(10), Read(10));

			Send((uint)SocketAction.FileSeek);
			writer.Write(95UL);
			// Only 5 bytes remain after offset 95, yet 10 come back, the last 5 zero.
			Assert.Equal(movie.Skip(95).Concat(new byte[5]), Read(10));

			// Reads 4 bytes at offset 50 without a prior seek, giving values 50 to 53.
			Send((uint)SocketAction.GetContentFromFileMedia);
			Send(4);
			writer.Write(50UL);
			Assert.Equal(movie.Skip(50).Take(4), reader.ReadBytes(4));

			// The word 0 ends the session.
			Send(0);
			AssertSessionClosed();
		}

		[Fact]
		public void FindsTheSubtitlesOfAVideo()
		{
			StartAndConnect();

			var subtitles = Ask<List<SubtitlePackage>>(SocketAction.OpenSubtitleFile, JsonConvert.SerializeObject(new ScorpioServerFile { Name = "movie.mp4", FileType = ".mp4" }));
			// Both subtitles named after movie.mp4 are found with their contents, while other.srt
			// is left out.
			Assert.Equal(new[] { "movie.en.vtt vtt", "movie.srt srt" }, subtitles.Select(c => c.Name + " " + Encoding.UTF8.GetString(Convert.FromBase64String(c.Base64))).OrderBy(c => c));

			// A video in Shows, given by Folder or by FullName, matches only ep1.srt.
			foreach (var video in new[] { new ScorpioServerFile { Folder = "Shows", Name = "ep1.MKV", FileType = ".MKV" }, new ScorpioServerFile { FullName = Path.Combine(root, "Shows", "ep1.MKV"), Name = "ep1.MKV", FileType = ".MKV" } })
			{
				var found = Ask<List<SubtitlePackage>>(SocketAction.OpenSubtitleFile, JsonConvert.SerializeObject(video));
				Assert.Equal("ep1.srt", Assert.Single(found).Name);
			}
		}
	}
}
