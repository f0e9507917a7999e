/*
 * Covers sign-in by callback and by stored tokens, account reads, category listing, a full upload,
 * a cancelled upload and failure logging, all against one GoogleServer seeded in the static
 * constructor. Each test builds its own YouTubeLib through NewLib or SignedIn, so only the server,
 * its token sets and its Videos list are shared. Tests that inspect uploads read the last video or
 * compare counts, and ReadsTheAccount puts the Unlinked flag back after changing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stubs;
using Xunit;
using YouTubeLibrary;

namespace Program.Tests
{
	// YouTubeLib's jobs against the local stand-in for Google; one server, since YouTubeLib.HttpClientFactory is static.
	public class YouTubeLibTests
	{
		private const string ClientId = "client-7";
		private const string ClientSecret = "secret-7";

		/// <summary>
		/// These credentials must match those NewLib passes, because the token endpoint checks both
		/// the client id and the secret.
		/// </summary>
		private static readonly GoogleServer Server = new GoogleServer(ClientId, ClientSecret) { Email = "user@example.com" };

		static YouTubeLibTests()
		{
			Server.Categories.Add(("1", "Film & Animation", true));
			Server.Categories.Add(("2", "Autos & Vehicles", true));
			Server.Categories.Add(("18", "Short Movies", false));
			YouTubeLib.HttpClientFactory = Server.HttpClientFactory;
		}

		private static YouTubeLib NewLib()
		{
			return new YouTubeLib("Program.Tests", ClientId, ClientSecret);
		}

		private static YouTubeLib SignedIn()
		{
			YouTubeLib lib = NewLib();
			// The server issues a one-time code in the callback, and AuthenticateUser exchanges it
			// for tokens; asserting here makes a failed sign-in fail the calling test at once.
			Assert.True(lib.AuthenticateUser(Server.SignIn(lib.GetOAuthUrl("http://localhost"))));
			return lib;
		}

		private static string VideoFile()
		{
			string path = Path.GetTempFileName();
			// 600 * 1024 = 614400 bytes, with seed 7 giving the same content every run.
			var bytes = new byte[600 * 1024];
			new Random(7).NextBytes(bytes);
			File.WriteAllBytes(path, bytes);
			return path;
		}

		[Fact]
		public void SignsInFromTheCallback()
		{
			YouTubeLib lib = SignedIn();
			Assert.True(lib.IsAuthenticated);
			Assert.False(string.IsNullOrEmpty(lib.AccessToken));
			Assert.False(string.IsNullOrEmpty(lib.RefreshToken));

			var stranger = new YouTubeLib("Program.Tests", "unknown-client", ClientSecret);
			// The server answers an unknown client with error=invalid_client, and a code it never
			// issued gets invalid_grant, so both sign-ins return false.
			Assert.False(stranger.AuthenticateUser(Server.SignIn(stranger.GetOAuthUrl("http://localhost"))));
			Assert.False(NewLib().AuthenticateUser("http://localhost?code=unknown"));
		}

		[Fact]
		public void SignsInWithStoredTokens()
		{
			YouTubeLib first = SignedIn();
			YouTubeLib second = NewLib();
			// The server's token sets are shared, so a second library can reuse the first one's
			// tokens.
			Assert.True(second.AuthenticateUser(first.AccessToken, first.RefreshToken));
			Assert.Equal("user@example.com", second.GetUserName());

			// An empty access token or an unknown refresh token is refused, even when the other
			// half is valid.
			Assert.False(NewLib().AuthenticateUser("", first.RefreshToken));
			Assert.False(NewLib().AuthenticateUser(first.AccessToken, "unknown"));

			second.ClearAuthentication();
			Assert.False(second.IsAuthenticated);
		}

		[Fact]
		public void ReadsTheAccount()
		{
			YouTubeLib lib = SignedIn();
			Assert.Equal("user@example.com", lib.GetUserName());
			// With Unlinked set, the account feed carries yt:incomplete, which IsUnlinkedAccount
			// reports.
			Server.Unlinked = true;
			Assert.True(lib.IsUnlinkedAccount());
			Server.Unlinked = false;
			Assert.False(lib.IsUnlinkedAccount());
		}

		[Fact]
		public void ListsOnlyAssignableCategories()
		{
			// Pairs map title to id in server order, and non-assignable category 18 is dropped; a
			// library that has not signed in gets an empty list rather than an exception.
			Assert.Equal(new[] { new KeyValuePair<string, string>("Film & Animation", "1"), new KeyValuePair<string, string>("Autos & Vehicles", "2") }, SignedIn().GetCategories());
			Assert.Empty(NewLib().GetCategories());
		}

		[Fact]
		public void UploadsAVideo()
		{
			string file = VideoFile();
			YouTubeLib lib = SignedIn();
			var progress = new List<double>();
			bool completed = false;
			lib.UploadProgressHandler = progress.Add;
			// completed ends true only if the sender is this library, there is no error and
			// nothing was cancelled.
			lib.UploadCompletedHandler = (sender, error, wasCancelled) => completed = sender == lib && error == null && !wasCancelled;

			Assert.True(lib.UploadVideo(file, "Holiday", "At the sea", "sea,sand", "2", Privacy.Unlisted, "video/mp4"));

			ReceivedVideo video = Server.Videos.Last();
			// The server writes each chunk at its Content-Range offset, so equal bytes show every
			// chunk landed in place.
			Assert.Equal(File.ReadAllBytes(file), video.Bytes.ToArray());
			Assert.Equal("Holiday", (string)video.Metadata["snippet"]["title"]);
			Assert.Equal("At the sea", (string)video.Metadata["snippet"]["description"]);
			Assert.Equal(new[] { "sea", "sand" }, video.Metadata["snippet"]["tags"].Select(t => (string)t));
			Assert.Equal("2", (string)video.Metadata["snippet"]["categoryId"]);
			Assert.Equal("unlisted", (string)video.Metadata["status"]["privacyStatus"]);
			Assert.Equal(100, progress.Max());
			Assert.True(completed);
			Assert.Equal(video.Id, lib.GetVideoId());
			Assert.Equal("http://www.youtube.com/watch?v=" + video.Id, lib.GetUploadUrl(false, false, false, false));
			Assert.Contains("src=\"http://www.youtube.com/embed/" + video.Id + "?autoplay=1\"", lib.GetEmbedCode(false, true, false));

			// Uploading without signing in throws rather than returning false.
			Assert.Throws<AuthenticationFailedException>(() => NewLib().UploadVideo(file, "Holiday", "", "", "2", Privacy.Public, "video/mp4"));
		}

		[Fact]
		public void CancelsAnUpload()
		{
			string file = VideoFile();
			YouTubeLib lib = SignedIn();
			// Cancels at the first progress report above zero, once some bytes have been sent.
			lib.UploadProgressHandler = progress =>
			{
				if (progress > 0)
				{
					lib.CancelUpload();
				}
			};
			int before = Server.Videos.Count;

			Assert.ThrowsAny<OperationCanceledException>(() => lib.UploadVideo(file, "Holiday", "", "sea", "2", Privacy.Private, "video/mp4"));
			// The resumable session was already opened by the POST, so one video is recorded, but
			// with fewer bytes than the file.
			Assert.Equal(before + 1, Server.Videos.Count);
			Assert.True(Server.Videos.Last().Bytes.Length < new FileInfo(file).Length);
		}

		[Fact]
		public void LogsAFailedSignIn()
		{
			string path = YouTubeLogger.GetLogFullPath();
			// The log may hold text from earlier runs, so only what is appended after this point
			// is checked.
			string before = File.Exists(path) ? File.ReadAllText(path) : "";

			Assert.False(NewLib().AuthenticateUser("http://localhost?code=unknown"));

			string added = File.ReadAllText(path).Substring(before.Length);
			Assert.Contains("strAccessCode received" + Environment.NewLine, added);
			Assert.Contains("Exception is TokenResponseException" + Environment.NewLine, added);
			Assert.Contains("invalid_grant", added);
		}
	}
}
