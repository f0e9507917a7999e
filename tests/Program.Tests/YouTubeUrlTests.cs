/*
 * Checks YouTubeLib's URL building without a server. The unescaped OAuth URL must hold the client
 * id, the redirect URI and both scopes. StartsWithCallbackURL must tell a localhost callback from
 * Google's auth page. GetEmbedUrl must add vq=hd1080, autoplay=1 and loop=1&playlist= in that
 * order, the first after '?' and the rest after '&'.
 */
using System;
using Xunit;
using YouTubeLibrary;

namespace Program.Tests
{
	public class YouTubeUrlTests
	{
		[Fact]
		public void OAuthUrlCarriesClientRedirectAndScopes()
		{
			var lib = new YouTubeLib("Program.Tests", "client-7", "secret");

			string url = Uri.UnescapeDataString(lib.GetOAuthUrl("http://localhost"));

			Assert.Contains("client_id=client-7", url);
			Assert.Contains("redirect_uri=http://localhost", url);
			Assert.Contains("https://www.googleapis.com/auth/youtube", url);
			Assert.Contains("https://www.googleapis.com/auth/userinfo.email", url);
		}

		[Fact]
		public void CallbackUrlIsToldFromOtherUrls()
		{
			Assert.True(YouTubeLib.StartsWithCallbackURL("http://localhost/?code=abc"));
			Assert.False(YouTubeLib.StartsWithCallbackURL("https://accounts.google.com/o/oauth2/auth"));
		}

		[Theory]
		[InlineData(false, false, false, "http://www.youtube.com/embed/")]
		[InlineData(true, true, true, "http://www.youtube.com/embed/?vq=hd1080&autoplay=1&loop=1&playlist=")]
		[InlineData(false, true, true, "http://www.youtube.com/embed/?autoplay=1&loop=1&playlist=")]
		[InlineData(false, false, true, "http://www.youtube.com/embed/?loop=1&playlist=")]
		public void EmbedUrlJoinsTagsWithQuestionMarkThenAmpersand(bool hd, bool autoplay, bool loop, string expected)
		{
			var lib = new YouTubeLib("Program.Tests", "client-7", "secret");

			// No video has been uploaded, so the expected URLs have nothing after embed/ or after
			// playlist=.
			Assert.Equal(expected, lib.GetEmbedUrl(hd, autoplay, loop));
		}
	}
}
