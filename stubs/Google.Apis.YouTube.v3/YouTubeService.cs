// Replacement of the Google.Apis.YouTube.v3 client package, which NuGet here does not serve: only the members that YouTubeLibrary uses.
using System.Collections.Generic;
using System.IO;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util;
using Google.Apis.YouTube.v3.Data;
using Newtonsoft.Json;

namespace Google.Apis.YouTube.v3
{
	public class YouTubeService : BaseClientService
	{
		public class Scope
		{
			public const string Youtube = "https://www.googleapis.com/auth/youtube";
		}

		public YouTubeService(Initializer initializer)
			: base(initializer)
		{
			Videos = new VideosResource(this);
			VideoCategories = new VideoCategoriesResource(this);
		}

		public virtual VideosResource Videos { get; }

		public virtual VideoCategoriesResource VideoCategories { get; }

		public override string Name => "youtube";

		public override string BaseUri => BaseUriOverride ?? "https://youtube.googleapis.com/";

		public override string BasePath => "";

		public override IList<string> Features => new string[0];
	}

	public class VideosResource
	{
		private readonly IClientService _service;

		public VideosResource(IClientService service)
		{
			_service = service;
		}

		public virtual InsertMediaUpload Insert(Video body, string part, Stream stream, string contentType)
		{
			return new InsertMediaUpload(_service, body, part, stream, contentType);
		}

		/// <summary>
		/// Google's InsertMediaUpload also exposes query options such as NotifySubscribers; this
		/// one carries only part.
		/// </summary>
		public class InsertMediaUpload : ResumableUpload<Video, Video>
		{
			public InsertMediaUpload(IClientService service, Video body, string part, Stream stream, string contentType)
				: base(service, "/upload/youtube/v3/videos", "POST", stream, contentType)
			{
				Body = body;
				Part = part;
			}

			[RequestParameter("part", RequestParameterType.Query)]
			public virtual string Part { get; private set; }
		}
	}

	public class VideoCategoriesResource
	{
		private readonly IClientService _service;

		public VideoCategoriesResource(IClientService service)
		{
			_service = service;
		}

		public virtual ListRequest List(string part)
		{
			return new ListRequest(_service, part);
		}

		/// <summary>
		/// Google's ListRequest also takes an id filter; this one offers only part, regionCode and
		/// hl.
		/// </summary>
		public class ListRequest : ClientServiceRequest<VideoCategoryListResponse>
		{
			public ListRequest(IClientService service, string part)
				: base(service)
			{
				Part = part;
				InitParameters();
			}

			[RequestParameter("part", RequestParameterType.Query)]
			public virtual string Part { get; private set; }

			[RequestParameter("regionCode", RequestParameterType.Query)]
			public virtual string RegionCode { get; set; }

			[RequestParameter("hl", RequestParameterType.Query)]
			public virtual string Hl { get; set; }

			public override string MethodName => "list";

			public override string HttpMethod => "GET";

			public override string RestPath => "youtube/v3/videoCategories";

			protected override void InitParameters()
			{
				base.InitParameters();
				RequestParameters.Add("part", new Parameter { Name = "part", IsRequired = true, ParameterType = "query" });
				RequestParameters.Add("regionCode", new Parameter { Name = "regionCode", IsRequired = false, ParameterType = "query" });
				RequestParameters.Add("hl", new Parameter { Name = "hl", IsRequired = false, ParameterType = "query" });
			}
		}
	}
}

namespace Google.Apis.YouTube.v3.Data
{
	/// <summary>
	/// Google's Video also has parts such as contentDetails and statistics, and an ETag; only id,
	/// snippet and status are kept here.
	/// </summary>
	public class Video
	{
		[JsonProperty("id")]
		public virtual string Id { get; set; }

		[JsonProperty("snippet")]
		public virtual VideoSnippet Snippet { get; set; }

		[JsonProperty("status")]
		public virtual VideoStatus Status { get; set; }
	}

	public class VideoSnippet
	{
		[JsonProperty("title")]
		public virtual string Title { get; set; }

		[JsonProperty("description")]
		public virtual string Description { get; set; }

		[JsonProperty("tags")]
		public virtual IList<string> Tags { get; set; }

		[JsonProperty("categoryId")]
		public virtual string CategoryId { get; set; }
	}

	/// <summary>
	/// Google's VideoStatus has more fields, such as embeddable and publishAt; only privacyStatus
	/// is kept here.
	/// </summary>
	public class VideoStatus
	{
		[JsonProperty("privacyStatus")]
		public virtual string PrivacyStatus { get; set; }
	}

	public class VideoCategoryListResponse
	{
		[JsonProperty("items")]
		public virtual IList<VideoCategory> Items { get; set; }
	}

	public class VideoCategory
	{
		[JsonProperty("id")]
		public virtual string Id { get; set; }

		[JsonProperty("snippet")]
		public virtual VideoCategorySnippet Snippet { get; set; }
	}

	public class VideoCategorySnippet
	{
		[JsonProperty("title")]
		public virtual string Title { get; set; }

		[JsonProperty("assignable")]
		public virtual bool? Assignable { get; set; }
	}
}
