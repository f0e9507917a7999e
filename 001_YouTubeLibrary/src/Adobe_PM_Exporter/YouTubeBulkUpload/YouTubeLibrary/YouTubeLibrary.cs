/*
 * Wraps Google OAuth and the YouTube Data API v3 for a single account. The auth flow is built up
 * front. An authorization code from the browser callback, or a saved token pair, becomes a token
 * that is refreshed at once. Only after that refresh succeeds is the YouTubeService created, which
 * the upload, profile and category calls use. UploadVideo blocks while the file is sent in chunks,
 * reports progress as a percentage, and records the new video id when the response arrives. The
 * URL and embed-code helpers then put that id into fixed templates. Failures surface as the
 * exception types declared here, as false returns, or as text appended to a log file.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using System.Diagnostics;


using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Services;
using Google.Apis.YouTube.v3;
using Google.Apis.YouTube.v3.Data;
using Google.Apis.Upload;
using System.Threading.Tasks;
using Google.Apis.Util;

using System.IO;
using System.Net.Http;
using Google.Apis.Http;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace YouTubeLibrary
{
	/// <summary>
	/// Thrown by UploadVideo when it is called before authentication has produced a token and a
	/// service.
	/// </summary>
	public class AuthenticationFailedException : Exception
	{
		public AuthenticationFailedException()
		{
		}

		public AuthenticationFailedException(string message)
			: base(message)
		{
		}

		public AuthenticationFailedException(string message, Exception inner)
			: base(message, inner)
		{
		}

		protected AuthenticationFailedException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context)
		{ }
	}

	public class UploadFailedException : Exception
	{
		public UploadFailedException()
		{
		}

		public UploadFailedException(string message)
			: base(message)
		{
		}

		public UploadFailedException(string message, Exception inner)
			: base(message, inner)
		{
		}

		protected UploadFailedException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context)
		{ }
	}

	public class GetCategoriesFailedException : Exception
	{
		public GetCategoriesFailedException()
		{
		}

		public GetCategoriesFailedException(string message)
			: base(message)
		{
		}

		public GetCategoriesFailedException(string message, Exception inner)
			: base(message, inner)
		{
		}

		protected GetCategoriesFailedException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context)
		{ }
	}

	/// <summary>
	/// Thrown by GetUploadUrl in place of a GetVideoIdFailedException raised while building the
	/// URL.
	/// </summary>
	public class GetUrlFailedException : Exception
	{
		public GetUrlFailedException()
		{
		}

		public GetUrlFailedException(string message)
			: base(message)
		{
		}

		public GetUrlFailedException(string message, Exception inner)
			: base(message, inner)
		{
		}

		protected GetUrlFailedException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context)
		{ }
	}
	
	/// <summary>
	/// Thrown by GetEmbedCode in place of a GetVideoIdFailedException raised while building the
	/// embed URL.
	/// </summary>
	public class GetEmbedCodeFailedException : Exception
	{
		public GetEmbedCodeFailedException()
		{
		}

		public GetEmbedCodeFailedException(string message)
			: base(message)
		{
		}

		public GetEmbedCodeFailedException(string message, Exception inner)
			: base(message, inner)
		{
		}

		protected GetEmbedCodeFailedException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context)
		{ }
	}

	public class GetVideoIdFailedException : Exception
	{
		public GetVideoIdFailedException()
		{
		}

		public GetVideoIdFailedException(string message)
			: base(message)
		{
		}

		public GetVideoIdFailedException(string message, Exception inner)
			: base(message, inner)
		{
		}

		protected GetVideoIdFailedException(
			System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context)
		{ }
	}
	
	public class YouTubeLib
	{
		/// <summary>
		/// Placeholders filled with string.Replace: {ID} takes the uploaded video id and {URL}
		/// takes a complete embed URL.
		/// </summary>
		private const string _videoId = "{ID}";
		private const string _videoUrlId = "{URL}";

		private const string _standardVideoUrl = "http://www.youtube.com/watch?v=" + _videoId;
		private const string _embedVideoUrl = "http://www.youtube.com/embed/" + _videoId;
		/// <summary>
		/// Player markup whose src placeholder GetEmbedCode replaces with the URL from GetEmbedUrl.
		/// </summary>
		private const string _embedCode = "<iframe title=\"YouTube video player\" class=\"youtube-player\" type=\"text/html\" width=\"640\" height=\"385\" src=\"" + _videoUrlId + "\" frameborder=\"0\" allowFullScreen></iframe>";

		// video url tags
		private const string _hdTag = "hd=1";
		private const string _hdEmbedTag = "vq=hd1080";
		private const string _autoplayTag = "autoplay=1";
		private const string _loopTag = "loop=1";
		/// <summary>
		/// Contains the {ID} placeholder, so the single Replace at the end of GetEmbedUrl fills
		/// both the path id and the playlist parameter.
		/// </summary>
		private const string _playlistTag = "&playlist=" + _videoId;

		private const string _uploadUrl = @"http://uploads.gdata.youtube.com/feeds/api/users/default/uploads";
		private const string _videoIdStart = "video:";
		
		static readonly string[] _allowedLangCodes = new string[] 
		{ 
			"zh-TW", 
			"cs-CZ", 
			"nl-NL", 
			"en-GB", 
			"en-US", 
			"fr-FR", 
			"de-DE", 
			"it-IT",
			"ja-JP", 
			"ko-KR",
			"pl-PL",
			"pt-BR",
			"ru-RU",
			"es-ES",
			"es-MX",
			"sv-SE" 
		};

		/// <summary>
		/// Receives a percentage from 0 to 100, derived from bytes sent out of the file length
		/// recorded when the upload started.
		/// </summary>
		public UploadProgressEvent UploadProgressHandler
		{ get; set; }

		public UploadCompleteEvent UploadCompletedHandler
		{ get; set; }

		/// <summary>
		/// Static and shared by the auth flow and the service. The constructor copies it into the
		/// flow, so a replacement must be set before a YouTubeLib is created.
		/// </summary>
		public static IHttpClientFactory HttpClientFactory
		{ get; set; } = new HttpClientFactory();

		YouTubeService _Service;
		const int _uploadID = 0;

		/// <summary>
		/// Set by both AuthenticateUser overloads and cleared by ClearAuthentication; the token
		/// properties read it directly.
		/// </summary>
		TokenResponse _Token;

		/// <summary>
		/// A new source is created for each upload; CancelUpload and the completion callback both
		/// read the current one.
		/// </summary>
		System.Threading.CancellationTokenSource m_cancel;

		UserCredential _UserCredential;

		IAuthorizationCodeFlow _AuthCodeFlow;

		public bool IsAuthenticated
		{
			get
			{
				// The null check comes first because AccessToken and RefreshToken dereference
				// _Token. True only means both strings are present; it does not mean they are
				// still valid.
				return _Token != null
					&& !string.IsNullOrEmpty(AccessToken) 
					&& !string.IsNullOrEmpty(RefreshToken);
			}
		}

		/// <summary>
		/// Throws NullReferenceException when no token is held, so callers should check
		/// IsAuthenticated first.
		/// </summary>
		public string AccessToken
		{
			get
			{
				return _Token.AccessToken;
			}
		}

		public string RefreshToken
		{
			get
			{
				return _Token.RefreshToken;
			}
		}

		/// <summary>
		/// As raised in this class, error is always null; failures reach the caller of UploadVideo
		/// as exceptions instead.
		/// </summary>
		public delegate void UploadCompleteEvent(YouTubeLib lib, Exception error, bool wasCancelled);
		public delegate void UploadProgressEvent(double progressPrecent);

		/// <summary>
		/// Newtonsoft matches these field names to the JSON keys of the userinfo response;
		/// GetUserName reads only email.
		/// </summary>
		class UserEMailJSonResponse
		{
			public string id;
			public string email;
			public bool verified_email;
		};

		/// <summary>
		/// Stays empty until the first upload response arrives, and keeps the last id even after
		/// ClearAuthentication.
		/// </summary>
		private string _strUploadID = "";

		/// <summary>
		/// Only configures the OAuth flow and makes no network call. The email scope is requested
		/// so the userinfo call in GetUserName is allowed.
		/// </summary>
		public YouTubeLib(string applicationName, string oAuthClientId, string oAuthClientSecret)
		{
			_AuthCodeFlow = new GoogleAuthorizationCodeFlow(
				new GoogleAuthorizationCodeFlow.Initializer
				{
					ClientSecrets = new ClientSecrets
					{
						ClientId = oAuthClientId,
						ClientSecret = oAuthClientSecret
					},
					HttpClientFactory = HttpClientFactory,
					Scopes = new[] { YouTubeService.Scope.Youtube, "https://www.googleapis.com/auth/userinfo.email" }
				});
		}

		/// <summary>
		/// Blocks on .Result and needs _Service, which exists only after a successful
		/// authentication. The request goes through the service's HttpClient, so the credential
		/// attaches the access token.
		/// </summary>
		public string GetUserName()
		{
			// just get profile info so we can get username/email address
			Task<HttpResponseMessage> t = _Service.HttpClient.GetAsync(@"https://www.googleapis.com/oauth2/v3/userinfo");
			String strProfileResponse = t.Result.Content.ReadAsStringAsync().Result;

			// if user has no username set on YouTube, then display email address
			UserEMailJSonResponse profileResponse = JsonConvert.DeserializeObject<UserEMailJSonResponse>(strProfileResponse);

			return profileResponse.email;
		}

		/// <summary>
		/// Returns true if the raw response text contains the marker anywhere; the response is not
		/// parsed.
		/// </summary>
		public bool IsUnlinkedAccount()
		{
			// just get profile info so we can check for an incomplete account
			Task<HttpResponseMessage> t = _Service.HttpClient.GetAsync(@"https://gdata.youtube.com/feeds/api/users/default?v=2.1");
			String strProfileResponse = t.Result.Content.ReadAsStringAsync().Result;

			return (strProfileResponse.IndexOf("yt:incomplete") > -1);
		}

		public string GetOAuthUrl( string callbackUrl )
		{
			AuthorizationCodeRequestUrl oAuthCodeRequestUrl = _AuthCodeFlow.CreateAuthorizationCodeRequest(callbackUrl);
			 return oAuthCodeRequestUrl.Build().ToString();
		}

		/// <summary>
		/// Lets a browser host recognise the redirect back from Google by its prefix alone.
		/// </summary>
		public static bool StartsWithCallbackURL( string strURL )
		{
			return ( strURL.StartsWith("http://localhost") );
		}

		public bool AuthenticateUser(string authCallbackQueryString)
		{
			// Any occurrence of "error" anywhere in the string, including in the path or another
			// parameter, counts as a denied authorization.
			if( authCallbackQueryString.Contains("error") )
				return false;
			
			string strAccessCode = authCallbackQueryString.Substring( authCallbackQueryString.IndexOf("?") + 6 ).Split('&')[0];
			YouTubeLogger.Log("strAccessCode received");

			try
			{
				// Blocking on .Result wraps failures in AggregateException, which is why that type
				// is caught in addition to TokenResponseException.
				_Token = _AuthCodeFlow.ExchangeCodeForTokenAsync("", strAccessCode, "http://localhost", CancellationToken.None).Result;
			}
			catch (TokenResponseException TRE)
			{
				YouTubeLogger.Log(TRE);
				return false;
			}
			catch (AggregateException exception)
			{ 
				YouTubeLogger.Log(exception);
				return false;
			}
			
			return FinishAuthenticateUser();
		}

		// Call this one when incoming to skip auth step
		public bool AuthenticateUser(string accessToken, string refreshToken)
		{
			// Both tokens are required. No expiry is known for a saved token, so
			// FinishAuthenticateUser refreshes it before use.
			if( string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken) )
				return false;
			
			_Token = new TokenResponse();
			_Token.AccessToken = accessToken;
			_Token.RefreshToken = refreshToken;
			return FinishAuthenticateUser();
		}

		// Called once we have an access token, doesn't matter how
		private bool FinishAuthenticateUser()
		{
			if (IsAuthenticated)
			{
				// Wraps the token so the service can attach it to requests and refresh it on its
				// own; "me" is only the key the credential is stored under.
				_UserCredential = new UserCredential(_AuthCodeFlow, "me", _Token);

				bool result = false;
				try
				{
					// The immediate refresh proves the refresh token works and gets a fresh access
					// token. On failure _Token stays set but _Service stays null, which is why
					// UploadVideo checks both.
					result = _UserCredential.RefreshTokenAsync(CancellationToken.None).Result;
				}
				catch (AggregateException exception)
				{
					YouTubeLogger.Log(exception);
				}
				
				if (!result)
				{
					return false;
				}

				YouTubeLogger.Log("LoadAccessToken: Creating initializer");

				var initializer = new BaseClientService.Initializer();
				initializer.HttpClientInitializer = _UserCredential;
				initializer.HttpClientFactory = HttpClientFactory;
				_Service = new YouTubeService(initializer);

				return true;
			}

			return false;
		}

		/// <summary>
		/// After this, UploadVideo throws and GetCategories returns an empty list until the user
		/// authenticates again.
		/// </summary>
		public void ClearAuthentication()
		{
			_Token = null;
			_UserCredential = null;
			_Service = null;
		}

		/// <summary>
		/// Blocks until the upload ends and returns true unless cancellation was requested. Upload
		/// errors are rethrown. keywords must not be null; it is split on commas with spaces kept,
		/// so "a, b" gives "a" and " b".
		/// </summary>
		public bool UploadVideo(String filePath, String title, String description, string keywords, String category, Privacy privacyLevel, String contentType)
		{
			if ( !IsAuthenticated || _Service == null)
			{
				throw new AuthenticationFailedException();
			}

			var video = new Video();
			video.Snippet = new VideoSnippet();
			video.Snippet.Title = title;
			video.Snippet.Description = description;
			video.Snippet.Tags = keywords.Split(',');
			video.Snippet.CategoryId = category;
			video.Status = new VideoStatus();
			// Any other Privacy value leaves PrivacyStatus unset.
			switch(privacyLevel)
			{
				case Privacy.Public: video.Status.PrivacyStatus = "public"; break;
				case Privacy.Private: video.Status.PrivacyStatus = "private"; break;
				case Privacy.Unlisted: video.Status.PrivacyStatus = "unlisted"; break;
			}
			
			using (var filestream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				// Recorded before the upload starts so the progress callback can turn bytes sent
				// into a percentage.
				m_lBytesTotal = filestream.Length;
				var videosInsertRequest = _Service.Videos.Insert(video, "snippet,status", filestream, "video/*");
				// With 256 KiB chunks, a 1 MiB file reports progress about four times, near 25,
				// 50, 75 and 100 percent.
				videosInsertRequest.ChunkSize = 256 * 1024;
				videosInsertRequest.ProgressChanged += videosInsertRequest_ProgressChanged;
				videosInsertRequest.ResponseReceived+=videosInsertRequest_ResponseReceived;

                // A fresh source per upload means an earlier cancellation does not stop this one.
                m_cancel = new System.Threading.CancellationTokenSource();
                Task<Google.Apis.Upload.IUploadProgress> t = videosInsertRequest.UploadAsync( m_cancel.Token );
                try
                {
                    // UploadAsync reports failures in the returned progress object instead of
                    // faulting the task, so its Exception is rethrown here. A cancellation during
                    // the wait reaches the caller as OperationCanceledException, not as a false
                    // return.
                    t.Wait(m_cancel.Token );

                    if(t.Result!=null && t.Result.Exception!=null)
                    {
                        throw t.Result.Exception;
                    }
                }
                catch( OperationCanceledException )
                {
                    throw;
                }
                
            }

			return !m_cancel.IsCancellationRequested;
		}

        /// <summary>
        /// Does nothing when not authenticated or before any upload; after the first cancel,
        /// further calls have no effect.
        /// </summary>
        public void CancelUpload()
        {
            if (!IsAuthenticated || _Service == null)
            {
                return;
            }

            if (m_cancel != null && !m_cancel.IsCancellationRequested)
            {
                m_cancel.Cancel();
            }
        }

		/// <summary>
		/// Returns an embed URL with all three options when fullWindow is set; otherwise returns a
		/// watch URL in which only hdTag is used.
		/// </summary>
		public string GetUploadUrl( bool hdTag, bool autoplayTag, bool loopTag, bool fullWindow )
		{
			try
			{
				if( fullWindow )
				{
					return GetEmbedUrl(hdTag, autoplayTag, loopTag);
				}
				else
				{
					return GetStandardUrl(hdTag);
				}
			}
			catch (GetVideoIdFailedException)
			{
				throw new GetUrlFailedException();
			}
		}

		public string GetEmbedCode( bool hdTag, bool autoplayTag, bool loopTag )
		{
			try
			{
				string embedUrl = GetEmbedUrl(hdTag, autoplayTag, loopTag);
				String returnCode = _embedCode;
				returnCode = returnCode.Replace(_videoUrlId, embedUrl);
				return returnCode;
			}
			catch (GetVideoIdFailedException)
			{
				throw new GetEmbedCodeFailedException();
			}
		}

		//
		// video = http://www.youtube.com/watch?v={id}&hd=1
		//
		private string GetStandardUrl(bool hdTag)
		{
			String returnUrl = _standardVideoUrl;
			string videoID = GetVideoId();
			if (hdTag)
				returnUrl += "&" + _hdTag;
			return returnUrl.Replace(_videoId, videoID);
		}

		// autoplay=0 as default (0 = false)
		//       ie autoplay=1 to auto play video,
		//		 image mode not supported, unless it has a seperate embed button
		// loop = 0	as default (0 = false)
		//      '&vq=hd1080' is needed to activate hd when loop=1 activated
		// so valid tags are vq=hd1080 and autoplay = autoplay=1 
		public string GetEmbedUrl( bool hdTag, bool autoplayTag, bool loopTag )
		{
			string returnUrl = _embedVideoUrl;
			string videoID = GetVideoId();

			// Tracks whether the query string has started, so the first tag gets '?' and later
			// ones get '&'. With all three options and id "abc", the result is
			// "embed/abc?vq=hd1080&autoplay=1&loop=1&playlist=abc".
			bool putQuestionMark = true;
			if (hdTag)
			{
				putQuestionMark = false;
				returnUrl += "?" + _hdEmbedTag;
			}

			if (autoplayTag)
			{
				returnUrl += (putQuestionMark ? "?" : "&");
				putQuestionMark = false;
				returnUrl += _autoplayTag;
			}

			if (loopTag)
			{
				returnUrl += (putQuestionMark ? "?" : "&");
				returnUrl += _loopTag + _playlistTag;
			}

			return returnUrl.Replace(_videoId, videoID);
		}

		// Returns an empty string until an upload has completed.
		public string GetVideoId()
		{
            if (String.IsNullOrEmpty(_strUploadID))
            {
                return string.Empty;
            }
    
			return _strUploadID;
		}

        /// <summary>
        /// Returns (title, id) pairs for categories that can be assigned to a video; the id is the
        /// value UploadVideo expects as category. The request runs synchronously, so API errors
        /// propagate to the caller.
        /// </summary>
        public List<KeyValuePair<string,string>> GetCategories()
        {
			if( _Service == null )
			{
				return new List<KeyValuePair<string,string>>();
			}

            // https://developers.google.com/youtube/v3/docs/videoCategories/list
            VideoCategoriesResource.ListRequest clr = _Service.VideoCategories.List("snippet");
            clr.RegionCode = "US";
            // CreateSpecificCulture turns a neutral UI culture such as "de" into "de-DE", so
            // titles are requested in a full region locale.
            string localeToUseStr = CultureInfo.CreateSpecificCulture(System.Threading.Thread.CurrentThread.CurrentUICulture.Name).Name;
            clr.Hl = localeToUseStr;
            VideoCategoryListResponse vlrcat = clr.Execute();

            List<KeyValuePair<String, String>> category_entryList = new List<KeyValuePair<String, String>>();
            foreach (VideoCategory vc in vlrcat.Items)
            {
                if (vc.Snippet.Assignable == true)
                {
                    category_entryList.Add(new KeyValuePair<String, String>(vc.Snippet.Title, vc.Id));
                }
            }
            return category_entryList;
        }

		/// <summary>
		/// Called by the upload when the API returns the created video. Storing the id here is what
		/// makes the URL and embed helpers return a real address.
		/// </summary>
		void videosInsertRequest_ResponseReceived(Video obj)
		{
			_strUploadID = obj.Id;

			if (UploadCompletedHandler != null)
			{
                // m_cancel is never null here, because UploadVideo creates it before starting the
                // upload that raises this event.
                UploadCompletedHandler(this, null, m_cancel.IsCancellationRequested );
			}
		}

		long m_lBytesTotal = 0;
		/// <summary>
		/// Percent equals bytes sent times 100 divided by file length; for example, 524288 of
		/// 2097152 bytes gives 25.0. An empty file reports no progress at all.
		/// </summary>
		void videosInsertRequest_ProgressChanged(Google.Apis.Upload.IUploadProgress obj)
		{
			if (m_lBytesTotal > 0)
			{
				if (UploadProgressHandler != null)
				{
					double dProgress = obj.BytesSent * 100.0 / m_lBytesTotal;
					UploadProgressHandler(dProgress);
				}
			}
		}
	}

	/// <summary>
	/// Each call opens the file, appends to it and closes it again; the file is never truncated.
	/// </summary>
	public class YouTubeLogger
	{
		public static string GetLogFullPath()
		{
			// GetTempPath ends with a directory separator, so plain concatenation yields a valid
			// path.
			return Path.GetTempPath() + "YouTubeLog.txt";
		}

		public static void Log(string strMessage)
		{
			File.AppendAllText(GetLogFullPath(), strMessage + Environment.NewLine);
		}

		/// <summary>
		/// Logs the wrapper first and then each inner exception; for token failures it also logs
		/// the OAuth error code.
		/// </summary>
		public static void Log(AggregateException ex)
		{
			Log("Exception: " + ex.Message);
			Log("Stack Track: " + ex.StackTrace);
			Log("Exception Source: " + ex.Source);
			Log("Helplink : " + ex.HelpLink);

			foreach (Exception currEx in ex.InnerExceptions)
			{
				Log("--------Exception----------");
				Log("Exception: " + currEx.Message);
				Log("Stack Track: " + currEx.StackTrace);
				Log("Exception Source: " + currEx.Source);
				Log("Helplink : " + currEx.HelpLink);
				if (currEx is TokenResponseException)
				{
					TokenResponseException TRE = (TokenResponseException)currEx;
					Log("Exception is TokenResponseException");
					Log("Error: " + TRE.Error);
				}
			}
		}

		public static void Log(TokenResponseException ex)
		{
			Log("---TokenResponseException---");
			Log("Error: " + ex.Error);
			Log("Exception: " + ex.Message);
			Log("Stack Track: " + ex.StackTrace);
			Log("Exception Source: " + ex.Source);
			Log("Helplink : " + ex.HelpLink);			
		}
	}

	/// <summary>
	/// UploadVideo maps these values to the API privacy strings "public", "private" and "unlisted".
	/// </summary>
	public enum Privacy
	{
		Public = 0,
		Private = 1,
		Unlisted = 2,
	}
}
