// Stand-in for the usage-statistics server that ActMonRecord posts its events to: it listens on
// this machine, answers every request with 200 and records the body of each POST it gets.
// Start: mono UStatsServer.exe [prefix, default http://localhost:8085/] [file to append bodies to]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace EVTARA.FIT.UStatsServer
{
	public class UStatsServer : IDisposable
	{
		readonly HttpListener _listener = new HttpListener();
		readonly List<string> _bodies = new List<string>();

		public UStatsServer(string prefix)
		{
			_listener.Prefixes.Add(prefix);
			_listener.Start();
			_listener.BeginGetContext(OnRequest, null);
		}

		/// <summary>
		/// Raised with each POST body, on the listener's thread.
		/// </summary>
		public event Action<string> Received;

		/// <summary>
		/// The POST bodies received so far, oldest first.
		/// </summary>
		public string[] Bodies
		{
			get { lock (_bodies) return _bodies.ToArray(); }
		}

		void OnRequest(IAsyncResult result)
		{
			HttpListenerContext context;
			try
			{
				context = _listener.EndGetContext(result);
				_listener.BeginGetContext(OnRequest, null);
			}
			catch (Exception)
			{
				return; // stopped
			}

			if (context.Request.HttpMethod == "POST")
			{
				string body;
				using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
					body = reader.ReadToEnd();
				lock (_bodies)
					_bodies.Add(body);
				Received?.Invoke(body);
			}
			context.Response.StatusCode = 200;
			context.Response.Close();
		}

		public void Dispose()
		{
			_listener.Close();
		}

		static void Main(string[] args)
		{
			string prefix = args.Length > 0 ? args[0] : "http://localhost:8085/";
			using (var server = new UStatsServer(prefix))
			{
				server.Received += body =>
				{
					Console.WriteLine(body);
					if (args.Length > 1)
						File.AppendAllText(args[1], body + Environment.NewLine);
				};
				Console.WriteLine("Recording POST bodies at {0}; Ctrl+C stops.", prefix);
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
