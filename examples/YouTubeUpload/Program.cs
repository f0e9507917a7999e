/*
 * Drives YouTubeLib end to end against an in-process GoogleServer. The server is seeded with
 * categories, and its HttpClientFactory is put on YouTubeLib's static property before the library
 * is created. The URL from GetOAuthUrl goes to server.SignIn, and the callback it returns goes to
 * AuthenticateUser. Only after sign-in succeeds are the account, the categories and an upload
 * used.
 */
using System;
using Stubs;
using YouTubeLibrary;

namespace YouTubeUpload
{
	// Signs in, reads the account and uploads a video as unlisted, against the local stand-in for Google.
	// Usage: YouTubeUpload <video file> <title> <comma-separated keywords>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.Error.WriteLine("usage: YouTubeUpload <video file> <title> <comma-separated keywords>");
				// Exit code 2 means wrong usage, 1 means failed sign-in and 0 means success.
				return 2;
			}

			using (var server = new GoogleServer("example-client", "example-secret") { Email = "user@example.com" })
			{
				server.Categories.Add(("1", "Film & Animation", true));
				server.Categories.Add(("10", "Music", true));
				// Category 18 is not assignable, so GetCategories leaves it out of the printed
				// list.
				server.Categories.Add(("18", "Short Movies", false));
				YouTubeLib.HttpClientFactory = server.HttpClientFactory;

				var lib = new YouTubeLib("YouTubeUpload", "example-client", "example-secret");
				string callback = server.SignIn(lib.GetOAuthUrl("http://localhost"));
				// A refused client still gets a callback, ending in error=invalid_client, which
				// AuthenticateUser rejects; the callback is then printed as the reason.
				if (!YouTubeLib.StartsWithCallbackURL(callback) || !lib.AuthenticateUser(callback))
				{
					Console.Error.WriteLine("Sign-in failed: " + callback);
					return 1;
				}

				Console.WriteLine("Signed in as " + lib.GetUserName());
				Console.WriteLine("Unlinked account: " + lib.IsUnlinkedAccount());
				var categories = lib.GetCategories();
				foreach (var category in categories)
				{
					Console.WriteLine("Category " + category.Value + ": " + category.Key);
				}

				lib.UploadProgressHandler = progress => Console.WriteLine("Uploaded {0:0}%", progress);
				lib.UploadCompletedHandler = (sender, error, wasCancelled) => Console.WriteLine("Upload complete");
				// categories[0].Value is the id of the first assignable category ("1" here). The
				// keywords stay one comma-separated string, which the library splits into tags.
				lib.UploadVideo(args[0], args[1], "Uploaded by the YouTubeUpload example.", args[2], categories[0].Value, Privacy.Unlisted, "video/*");

				Console.WriteLine("Video id: " + lib.GetVideoId());
				Console.WriteLine("Watch: " + lib.GetUploadUrl(true, false, false, false));
				Console.WriteLine("Embed: " + lib.GetEmbedCode(true, false, false));
			}
			return 0;
		}
	}
}
