/*
 * Runs a TCP media file server: it takes a listen address, port and root folder from arguments,
 * environment variables or console prompts, then accepts clients in a loop. Each client runs on
 * its own task and sends 32-bit action codes until it sends 0. Actions list folders and files
 * under the static basePath, open one file, seek in it, and stream byte ranges or subtitle files
 * back. basePath is set once before listening and is then read by every session. Each session
 * keeps its own open FileStream, so the seek, length and content actions depend on an earlier
 * MediaFileOpen in the same session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using MiscUtil.IO;
using bosxixi.ScorpioPlayer.Core;
using Newtonsoft.Json;
using System.Collections;
using System.Net.NetworkInformation;

namespace ScorpioMediaServer
{
	class Program
	{
		/// <summary>
		/// Root folder for all listings and lookups; it is static so every client task sees the
		/// value chosen at startup.
		/// </summary>
		static string basePath = "/";
		public static string GetLocalIPAddress()
		{
			// When used as a listen address, the any-address binds every local interface.
			return "0.0.0.0";
		}

		/// <summary>
		/// Resolves both basePath (or "." if basePath is empty) and the given path to absolute
		/// form, then compares them ordinally. For example, a root of "/media" becomes "/media/":
		/// "/media/a.mkv" passes, "/media2/x" fails because it lacks the trailing separator, and
		/// "/media" itself passes through the second test.
		/// </summary>
		private static bool IsUnderBasePath(string path)
		{
			string root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
			string separator = Path.DirectorySeparatorChar.ToString();
			if (!root.EndsWith(separator))
			{
				root += separator;
			}
			string full = Path.GetFullPath(path);
			return full.StartsWith(root, StringComparison.Ordinal) || full + separator == root;
		}

		/// <summary>
		/// Lazy iterator, so the DNS lookup runs only when the caller starts enumerating; addresses
		/// come out in the reverse of the resolver's order.
		/// </summary>
		public static IEnumerable<string> GetAllLocalIPAddress()
		{
			IPHostEntry host;
			host = Dns.GetHostEntry(Dns.GetHostName());
			foreach (var item in host.AddressList.Reverse())
			{
				yield return item.ToString();
			}
		}

		static void Main(string[] args)
		{
			Console.WriteLine("Scorpio Media Server @STREAMDEV version 3.0.1 http://player-site.example");
			TcpListener server = null;
			IPAddress ipAddress = null;
			int port = 3320;
			try
			{
				Console.WriteLine("arguments:");
				foreach (var item in args)
				{
					Console.WriteLine(item);
				}

				Console.WriteLine();

				//try to get arguments
				if (args != null && args.Length >= 2)
				{
					try
					{
						ipAddress = IPAddress.Parse(args[0]);
						port = int.Parse(args[1]);

						// A third argument sets the root as given; only the prompt path checks
						// that the folder exists.
						if (args.Length == 3)
						{
							var folder = new DirectoryInfo(args[2]);
							basePath = args[2];
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine(ex.Message);
						Console.WriteLine("\nHit enter to continue...");
						Console.Read();
						// Parse errors are shown and the user must press enter before the
						// exception reaches the outer handlers, which stop the listener.
						throw ex;
					}
				}
				else if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SMS_IP")) ||
					!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SMS_PATH")) ||
					!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SMS_PORT")))
				{
					var ip = Environment.GetEnvironmentVariable("SMS_IP");
					var path = Environment.GetEnvironmentVariable("SMS_PATH");
					var hostport = Environment.GetEnvironmentVariable("SMS_PORT");

					if (!string.IsNullOrEmpty(path))
					{
						basePath = path;
					}

					// Unset variables fall back to the any-address and to port 3320.
					if (!string.IsNullOrEmpty(ip))
					{
						ipAddress = IPAddress.Parse(ip);
					}
					else
					{
						ipAddress = IPAddress.Parse(GetLocalIPAddress());
					}

					if (!string.IsNullOrEmpty(hostport))
					{
						port = int.Parse(hostport);
					}
				}
				else
				{
					try
					{
						Console.Write("Please enter Local IP Address (default: " + GetLocalIPAddress() + "): ");
						var _host = Console.ReadLine();

						if (!string.IsNullOrEmpty(_host))
						{
							ipAddress = IPAddress.Parse(_host);
						}
						else
						{
							ipAddress = IPAddress.Parse(GetLocalIPAddress());
						}

						Console.Write(string.Format("Please enter Port listen to (default: {0}) :", port));
						var portStr = Console.ReadLine();

						if (!string.IsNullOrEmpty(portStr))
						{
							port = int.Parse(portStr);
						}
						else
						{
							port = 3320;
						}


						Console.Write("Please serve root folder (default: " + basePath + ") :");
						var path = Console.ReadLine();
						// A blank answer or a folder that does not exist keeps the current
						// basePath.
						if (!string.IsNullOrEmpty(path))
						{
							if (Directory.Exists(path))
							{
								basePath = path;
							}
							else
							{
								Console.WriteLine("folder do not Exists!");
							}
						}
					}
					catch (Exception ex)
					{
						Console.WriteLine(ex.Message);
						Console.WriteLine("\nHit enter to continue...");
						Console.Read();
						throw ex;
					}

				}

				server = new TcpListener(ipAddress, port);

				// Start listening for client requests.
				server.Start();

				Console.WriteLine(string.Format("Start listening on port: {0}:{1} serving: {2}", ipAddress, port, basePath));

				Console.WriteLine(Environment.NewLine);
				Console.WriteLine("Local address:");
				foreach (var item in Program.GetAllLocalIPAddress())
				{
					Console.WriteLine(item);
				}

				Console.WriteLine(Environment.NewLine);
				Console.WriteLine("waiting for connection...");


				// Session numbers are used only in the connection log line.
				int sessionId = 1;
				while (true)
				{
					TcpClient client = server.AcceptTcpClient();
					Console.WriteLine(string.Format("session {0} connected.", sessionId++));

					// Each client is served on a pool task so the accept loop can take the next
					// connection at once.
					Task.Run(() => {
						int strLen = 0;
						int writeBytes = 0;

						// Get a stream object for reading and writing
						NetworkStream stream = client.GetStream();
						var reader = new BinaryReader2(stream);
						var write = new BinaryWriter2(stream);
						// The file opened by MediaFileOpen for this session; it stays open across
						// actions until replaced or until the session ends.
						FileStream fs = null;
						BinaryReader br = null;

						int actionCode;
						// No catch here: any exception in an action, such as a denied path or a
						// First() with no match, ends the session, and the finally block still
						// releases the file and socket.
						try
						{
							// A code of 0 ends the session normally.
							while (0 != (actionCode = reader.ReadInt32()))
							{
								SocketAction action = (SocketAction)actionCode;
								switch (action)
								{
									case SocketAction.Echo:
										// The reply is fixed and does not depend on the host.
										var response = JsonConvert.SerializeObject(new ScorpioStreamingServerInfo() { Version = 3, Platform = "Linux" });
										write.Write(response, ref writeBytes);
										write.Flush();
										break;
									case SocketAction.FileSeek:
										// Moves the open file's position; following
										// GetContentFromFile reads start there.
										var position = reader.ReadUInt64();
										fs.Position = (long)position;
										break;
									case SocketAction.GetFileContentLength:
										write.Write((ulong)fs.Length);
										write.Flush();
										break;
									case SocketAction.GetContentFromFile:
										uint byteReadLen = reader.ReadUInt32();
										br = new BinaryReader(fs);

										// Reads are capped at the bytes left after the current
										// position, and a short read is padded with zeros to the
										// requested size. For example, with length 100, position
										// 90 and a request for 32, it reads 10 bytes and sends
										// them plus 22 zero bytes, 32 in all.
										uint canReadLen = (uint)Math.Min(fs.Length - fs.Position, byteReadLen);

										if (byteReadLen == canReadLen)
										{
											var buffer = br.ReadBytes((int)byteReadLen);
											write.Write(buffer); //Write directly to the stream from the file
											write.Flush();
										}
										else
										{
											var buf = br.ReadBytes((int)canReadLen);
											var buf1 = new byte[byteReadLen];
											buf.CopyTo(buf1, 0);
											write.Write(buf1); //Write directly to the stream from the file
											write.Flush();
										}
										break;
									// Same as GetContentFromFile, but the client sends the
									// position together with the length, so no separate seek is
									// needed.
									case SocketAction.GetContentFromFileMedia:
										uint byteReadLen1 = reader.ReadUInt32();
										var position1 = reader.ReadUInt64();
										fs.Position = (long)position1;

										br = new BinaryReader(fs);

										uint canReadLen1 = (uint)Math.Min(fs.Length - fs.Position, byteReadLen1);
										if (byteReadLen1 == canReadLen1)
										{
											var buffer1 = br.ReadBytes((int)byteReadLen1);
											write.Write(buffer1); //Write directly to the stream from the file
											write.Flush();
										}
										else
										{
											var buf = br.ReadBytes((int)canReadLen1);
											var buf1 = new byte[byteReadLen1];
											buf.CopyTo(buf1, 0);
											write.Write(buf1); //Write directly to the stream from the file
											write.Flush();
										}
										break;
									case SocketAction.GetMediaFileList:
										// Lists only files directly in basePath, labels each one
										// "video", and sends no full path.
										string originalFileNames = JsonConvert.SerializeObject(Directory.GetFiles(basePath).Select(c => { return new FileInfo(c); }).Select(c =>
										{
											return new ScorpioServerFile()
											{
												Name = c.Name,
												FileType = c.Extension,
												ContentType = "video"
											};
										}));

										write.Write(originalFileNames);
										write.Flush();
										break;
									case SocketAction.MediaFileOpen:
										// Any file from an earlier open is closed first, so a
										// session holds at most one file.
										if (fs != null)
										{
											fs.Dispose();
											fs = null;
										}

										string json = reader.ReadString(ref strLen);
										var sf = JsonConvert.DeserializeObject<ScorpioServerFile>(json);

										// Three lookup modes: a full path, checked against the
										// root; a folder name one level below basePath plus a file
										// name; or a bare file name in basePath. First() throws
										// when nothing matches.
										if (sf.FullName != null)
										{
											if (!IsUnderBasePath(sf.FullName))
											{
												throw new UnauthorizedAccessException(sf.FullName);
											}
											fs = new FileInfo(sf.FullName).OpenRead();
										}
										else if (!string.IsNullOrEmpty(sf.Folder))
										{
											fs = Directory.GetDirectories(basePath).Select(c => { return new DirectoryInfo(c); }).Where(c => c.Name == sf.Folder).First()
												.GetFiles().Where(c => c.Name == sf.Name).First().OpenRead();
										}
										else
										{
											fs = Directory.GetFiles(basePath).Select(c => { return new FileInfo(c); }).Where(c => c.Name == sf.Name)
												.First().OpenRead();
										}

										break;
									case SocketAction.OpenSubtitleFile:
										string json1 = reader.ReadString(ref strLen);
										var sf1 = JsonConvert.DeserializeObject<ScorpioServerFile>(json1);
										// Removes every occurrence of the extension text from the
										// name: "movie.mkv" with ".mkv" gives "movie", and that
										// stem is then matched anywhere in candidate file names.
										string nameWithoutType = string.IsNullOrEmpty(sf1.FileType) ? sf1.Name : sf1.Name.Replace(sf1.FileType, string.Empty);

										IEnumerable<FileInfo> fis;

										// Uses the same three lookup modes as MediaFileOpen, but
										// searches the video's directory for files whose extension
										// passes IsSubtitleType.
										if (sf1.FullName != null)
										{
											if (!IsUnderBasePath(sf1.FullName))
											{
												throw new UnauthorizedAccessException(sf1.FullName);
											}
											fis = new FileInfo(sf1.FullName).Directory.GetFiles()
														.Where(c => c.Name.Contains(nameWithoutType))
													  .Where(c => c.Extension.IsSubtitleType());
										}
										else if (!string.IsNullOrEmpty(sf1.Folder))
										{
											fis = Directory.GetDirectories(basePath)
											.Select(c => { return new DirectoryInfo(c); })
											.Where(c => c.Name == sf1.Folder).First()
											.GetFiles()
														  .Where(c => c.Name.Contains(nameWithoutType))
														  .Where(c => c.Extension.IsSubtitleType());
										}
										else
										{
											fis = Directory.GetFiles(basePath)
														   .Select(c => { return new FileInfo(c); })
														   .Where(c => c.Name.Contains(nameWithoutType))
														   .Where(c => c.Extension.IsSubtitleType());
										}

										// Each match is read whole and sent Base64-encoded in a
										// JSON list; with no match the list is empty.
										var list = new List<SubtitlePackage>();
										foreach (var item in fis)
										{
											var sp = new SubtitlePackage()
											{
												Base64 = Convert.ToBase64String(File.ReadAllBytes(item.FullName)),
												Name = item.Name
											};
											list.Add(sp);
										}

										var response2 = JsonConvert.SerializeObject(list);
										write.Write(response2, ref writeBytes);
										write.Flush();
										break;
									case SocketAction.GetVideoFolderList:
										// Top-level folders of basePath, each with a flag telling
										// whether it has subfolders.
										string folders = JsonConvert.SerializeObject(Directory.GetDirectories(basePath).Select(c => { return new DirectoryInfo(c); }).Select(c => { return new ScorpioServerFolder() { Name = c.Name, FullName = c.FullName, HasSubFolder = c.EnumerateDirectories().Any() }; }));

										write.Write(folders, ref writeBytes);
										write.Flush();
										break;
									case SocketAction.GetVideoSubFolderList:
										string subFolderPath = reader.ReadString(ref strLen);
										// The client sends an absolute folder path, so it must
										// fall under the root before it is listed.
										if (!IsUnderBasePath(subFolderPath))
										{
											throw new UnauthorizedAccessException(subFolderPath);
										}
										string subFolders = JsonConvert.SerializeObject(
											Directory.GetDirectories(subFolderPath)
											.Select(c => { return new DirectoryInfo(c); })
											.Select(c => { return new ScorpioServerFolder() { Name = c.Name, FullName = c.FullName, HasSubFolder = c.EnumerateDirectories().Any() }; }));

										write.Write(subFolders, ref writeBytes);
										write.Flush();
										break;
									case SocketAction.GetFolderList:
										string folderNameOrPath = reader.ReadString(ref strLen);
										// An existing folder under the root is listed directly;
										// any other value is taken as the name of a top-level
										// folder in basePath.
										if (Directory.Exists(folderNameOrPath) && IsUnderBasePath(folderNameOrPath))
										{
											var folder = new DirectoryInfo(folderNameOrPath);

											string files1 = JsonConvert.SerializeObject(Directory.GetFiles(folderNameOrPath).Select(c => { return new FileInfo(c); }).Select(c =>
											{
												return new ScorpioServerFile()
												{
													Name = c.Name,
													ContentType = c.Extension.GetContentType(),
													FileType = c.Extension,
													Folder = folder.Name,
													FullName = c.FullName
												};
											}));

											write.Write(files1, ref writeBytes);
										}
										else
										{
											var folder = Directory.GetDirectories(basePath).Select(c => { return new DirectoryInfo(c); })
												 .Where(c => c.Name == folderNameOrPath).First();

											string files1 = JsonConvert.SerializeObject(folder
												.GetFiles().Select(c =>
												{
													return new ScorpioServerFile()
													{
														Name = c.Name,
														ContentType = c.Extension.GetContentType(),
														FileType = c.Extension,
														Folder = folder.Name,
														FullName = c.FullName
													};
												}));

											write.Write(files1, ref writeBytes);
										}
										break;
									// Unknown codes are ignored and the loop reads the next code.
									default:
										break;
								}
							}
						}
						finally
						{
							// Runs on normal end or on error, releasing the session's file and
							// connection.
							fs?.Dispose();
							client.Close();
						}
					});
				}
			}
			catch (SocketException e)
			{
				// Reached when startup or accept fails; the finally block stops the listener
				// before the final pause.
				Console.WriteLine("SocketException: {0}", e);
			}
			catch (Exception e)
			{
				Console.WriteLine("SocketException: {0}", e);
			}
			finally
			{
				// Stop listening for new clients.
				server?.Stop();
			}

			Console.WriteLine("\nHit enter to continue...");
			Console.Read();
		}
	}
}
