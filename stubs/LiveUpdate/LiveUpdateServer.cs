/*
 * Stand-in for the update server, which is not reachable from here: it serves the files of a
 * folder (by default the one beside it, with liveupdate/devcon.txt, the update instructions) on
 * 127.0.0.1. The add-in reaches it through the http_proxy setting, so each request names the
 * server's host in full (GET http://updates.example/liveupdate/devcon.txt); only its path counts.
 *
 *     LiveUpdateServer.exe [port [folder]]      (port 8080 by default)
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LiveUpdate
{
	public class LiveUpdateServer
	{
		private readonly TcpListener mListener;
		private readonly string mFolder;

		public LiveUpdateServer(int port, string folder)
		{
			mListener = new TcpListener(IPAddress.Loopback, port);
			mFolder = folder;
		}

		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
			string folder = args.Length > 1 ? args[1] : AppDomain.CurrentDomain.BaseDirectory;
			Console.WriteLine("Update server on 127.0.0.1:" + port + ", serving " + folder);
			new LiveUpdateServer(port, folder).Serve();
		}

		/// <summary>
		/// Serves on a background thread until Stop.
		/// </summary>
		public void Start()
		{
			mListener.Start();
			Thread thread = new Thread(Accept);
			thread.IsBackground = true;
			thread.Start();
		}

		public void Stop()
		{
			mListener.Stop();
		}

		public void Serve()
		{
			mListener.Start();
			Accept();
		}

		private void Accept()
		{
			try
			{
				while (true)
				{
					using (TcpClient client = mListener.AcceptTcpClient())
						Answer(client.GetStream());
				}
			}
			catch (SocketException)
			{
				// Stopped
			}
		}

		private void Answer(NetworkStream stream)
		{
			StreamReader reader = new StreamReader(stream, Encoding.ASCII);
			string[] request = (reader.ReadLine() ?? "").Split(' ');
			while (!string.IsNullOrEmpty(reader.ReadLine()))
			{
				// The headers say nothing that counts here
			}

			string path = request.Length > 1 ? request[1] : "/";
			if (path.StartsWith("http://"))
				path = path.Substring(path.IndexOf('/', "http://".Length));
			string file = Path.Combine(mFolder, path.TrimStart('/').Replace("..", ""));
			Console.WriteLine(string.Join(" ", request) + (File.Exists(file) ? "" : " : not found"));

			byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : Encoding.ASCII.GetBytes("Not found\n");
			string head = (File.Exists(file) ? "HTTP/1.0 200 OK" : "HTTP/1.0 404 Not Found") + "\r\nContent-Type: text/plain\r\nContent-Length: " +
				body.Length + "\r\nConnection: close\r\n\r\n";
			byte[] headBytes = Encoding.ASCII.GetBytes(head);
			stream.Write(headBytes, 0, headBytes.Length);
			stream.Write(body, 0, body.Length);
		}
	}
}
