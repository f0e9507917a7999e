// Local stand-in for Google's sign-in and account endpoints, and a small working replacement for the YouTube Data API calls that YouTubeLib makes.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Google.Apis.Http;
using Newtonsoft.Json.Linq;

namespace Stubs
{
	public class ReceivedVideo
	{
		public JObject Metadata { get; set; }

		public MemoryStream Bytes { get; } = new MemoryStream();

		public string Id { get; set; }
	}

	public class GoogleServer : IDisposable
	{
		private readonly string _clientId;
		private readonly string _clientSecret;
		private readonly string _userId = Guid.NewGuid().ToString("N");
		private readonly Uri _uri;
		private readonly HttpListener _listener = new HttpListener();
		private readonly HashSet<string> _codes = new HashSet<string>();
		private readonly HashSet<string> _accessTokens = new HashSet<string>();
		private readonly HashSet<string> _refreshTokens = new HashSet<string>();

		public GoogleServer(string clientId, string clientSecret)
		{
			_clientId = clientId;
			_clientSecret = clientSecret;
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			_uri = new Uri("http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/");
			probe.Stop();
			_listener.Prefixes.Add(_uri.ToString());
			_listener.Start();
			HttpClientFactory = new LocalHttpClientFactory(_uri);
			Task.Run(Serve);
		}

		public HttpClientFactory HttpClientFactory { get; }

		public string Email { get; set; }

		public bool Unlinked { get; set; }

		public List<(string Id, string Title, bool Assignable)> Categories { get; } = new List<(string, string, bool)>();

		public List<ReceivedVideo> Videos { get; } = new List<ReceivedVideo>();

		// Plays the user at Google's sign-in page and gives the URL the browser is sent back to.
		public string SignIn(string oAuthUrl)
		{
			var query = HttpUtility.ParseQueryString(new Uri(oAuthUrl).Query);
			if (query["client_id"] != _clientId)
			{
				return query["redirect_uri"] + "?error=invalid_client";
			}
			// Any redirect_uri is echoed back, and scope and response type are not checked,
			// whereas Google's sign-in page refuses a redirect URI not registered for the client.
			return query["redirect_uri"] + "?code=" + Issue(_codes) + "&scope=" + Uri.EscapeDataString(query["scope"]);
		}

		public void Dispose()
		{
			_listener.Close();
		}

		private static string Issue(HashSet<string> issued)
		{
			string token = Guid.NewGuid().ToString("N");
			lock (issued)
			{
				issued.Add(token);
			}
			return token;
		}

		private async Task Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = await _listener.GetContextAsync();
				}
				catch (Exception)
				{
					return;
				}
				try
				{
					Handle(context.Request, context.Response);
					context.Response.Close();
				}
				catch (Exception)
				{
					// A request it cannot read, or one its client gave up, ends its connection.
					context.Response.Abort();
				}
			}
		}

		private void Handle(HttpListenerRequest request, HttpListenerResponse response)
		{
			Stream input = request.InputStream;
			if (request.Headers["Content-Encoding"] == "gzip")
			{
				input = new GZipStream(input, CompressionMode.Decompress);
			}
			string path = request.Url.AbsolutePath;
			if (path == "/token")
			{
				var form = HttpUtility.ParseQueryString(new StreamReader(input).ReadToEnd());
				bool known = form["client_id"] == _clientId && form["client_secret"] == _clientSecret;
				string grant = form["grant_type"];
				if (known && (grant == "authorization_code" && Take(_codes, form["code"]) || grant == "refresh_token" && _refreshTokens.Contains(form["refresh_token"])))
				{
					// Issued access tokens are never removed, so they keep working past the stated
					// 3600 seconds, unlike Google's, which expire.
					Answer(response, 200, new JObject
					{
						["access_token"] = Issue(_accessTokens),
						["refresh_token"] = Issue(_refreshTokens),
						["expires_in"] = 3600,
						["token_type"] = "Bearer"
					});
				}
				else
				{
					Answer(response, 400, new JObject { ["error"] = "invalid_grant" });
				}
				return;
			}

			string authorization = request.Headers["Authorization"] ?? "";
			if (!authorization.StartsWith("Bearer ") || !_accessTokens.Contains(authorization.Substring(7)))
			{
				Answer(response, 401, new JObject { ["error"] = "unauthorized" });
				return;
			}

			if (path == "/oauth2/v3/userinfo")
			{
				// Google's v3 userinfo answers with sub and email_verified; this stub gives the
				// field names id and verified_email instead.
				Answer(response, 200, new JObject { ["id"] = _userId, ["email"] = Email, ["verified_email"] = true });
			}
			else if (path == "/feeds/api/users/default")
			{
				string entry = "<?xml version='1.0' encoding='UTF-8'?><entry xmlns='http://www.w3.org/2005/Atom' xmlns:yt='http://gdata.youtube.com/schemas/2007'><author><name>"
					+ SecurityElement.Escape(Email) + "</name></author>" + (Unlinked ? "<yt:incomplete/>" : "") + "</entry>";
				Answer(response, 200, entry, "application/atom+xml");
			}
			else if (path == "/youtube/v3/videoCategories")
			{
				// Query parameters are ignored, so part, regionCode and hl change nothing here,
				// while Google localizes category titles by hl.
				var items = Categories.Select(c => new JObject { ["id"] = c.Id, ["snippet"] = new JObject { ["title"] = c.Title, ["assignable"] = c.Assignable } });
				Answer(response, 200, new JObject { ["items"] = new JArray(items) });
			}
			else if (path == "/upload/youtube/v3/videos" && request.HttpMethod == "POST" && request.QueryString["uploadType"] == "resumable")
			{
				var video = new ReceivedVideo { Metadata = JObject.Parse(new StreamReader(input).ReadToEnd()) };
				response.AddHeader("Location", new Uri(_uri, path + "?uploadType=resumable&upload_id=" + Videos.Count).ToString());
				Videos.Add(video);
				Answer(response, 200, "", "text/plain");
			}
			else if (path == "/upload/youtube/v3/videos" && request.HttpMethod == "PUT")
			{
				ReceivedVideo video = Videos[int.Parse(request.QueryString["upload_id"])];
				Match range = Regex.Match(request.Headers["Content-Range"] ?? "", @"^bytes (?:(\d+)-\d+|\*)/(\d+)$");
				if (range.Groups[1].Success)
				{
					video.Bytes.Position = long.Parse(range.Groups[1].Value);
					input.CopyTo(video.Bytes);
				}
				if (video.Bytes.Length < long.Parse(range.Groups[2].Value))
				{
					response.AddHeader("Range", "bytes=0-" + (video.Bytes.Length - 1));
					Answer(response, 308, "", "text/plain");
					return;
				}
				video.Id = Guid.NewGuid().ToString("N").Substring(0, 11);
				var answer = (JObject)video.Metadata.DeepClone();
				answer["id"] = video.Id;
				Answer(response, 200, answer);
			}
			else
			{
				Answer(response, 404, new JObject { ["error"] = "not found" });
			}
		}

		private static bool Take(HashSet<string> issued, string token)
		{
			lock (issued)
			{
				return token != null && issued.Remove(token);
			}
		}

		private static void Answer(HttpListenerResponse response, int status, JObject json)
		{
			Answer(response, status, json.ToString(), "application/json");
		}

		private static void Answer(HttpListenerResponse response, int status, string body, string contentType)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(body);
			response.StatusCode = status;
			response.ContentType = contentType;
			response.ContentLength64 = bytes.Length;
			response.OutputStream.Write(bytes, 0, bytes.Length);
		}

		// Sends each request that Google.Apis makes to this server, keeping its path and query.
		private class LocalHttpClientFactory : HttpClientFactory
		{
			private readonly Uri _server;

			public LocalHttpClientFactory(Uri server)
			{
				_server = server;
			}

			protected override HttpMessageHandler CreateHandler(CreateHttpClientArgs args)
			{
				return new ToServer(_server, base.CreateHandler(args));
			}
		}

		private class ToServer : DelegatingHandler
		{
			private readonly Uri _server;

			public ToServer(Uri server, HttpMessageHandler inner)
				: base(inner)
			{
				_server = server;
			}

			protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
			{
				request.RequestUri = new Uri(_server, request.RequestUri.PathAndQuery);
				return base.SendAsync(request, cancellationToken);
			}
		}
	}
}
