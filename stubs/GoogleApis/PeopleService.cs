// Stand-in for the Google.Apis.PeopleService.v1 package, which is not served here: only the members GoogleLib calls.
using System.Collections.Generic;

using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.PeopleService.v1
{
    /// <summary>Google People API v1 client.</summary>
    public class PeopleServiceService : BaseClientService
    {
        public PeopleServiceService(Initializer initializer) : base(initializer)
        {
            People = new PeopleResource(this);
        }

        public static class Scope
        {
            public const string UserinfoProfile = "https://www.googleapis.com/auth/userinfo.profile";

            public const string UserinfoEmail = "https://www.googleapis.com/auth/userinfo.email";
        }

        public PeopleResource People { get; }

        public override string Name => "people";

        public override string BaseUri => GetEffectiveUri(BaseUriOverride, "https://people.googleapis.com/");

        public override string BasePath => "";

        public override IList<string> Features => new string[0];
    }

    /// <summary>The "people" collection.</summary>
    public class PeopleResource
    {
        private readonly IClientService service;

        public PeopleResource(IClientService service)
        {
            this.service = service;
        }

        /// <summary>Gets a person, e.g. "people/me" for the signed-in user.</summary>
        public virtual GetRequest Get(string resourceName)
        {
            return new GetRequest(service, resourceName);
        }

        /// <summary>GET v1/{+resourceName}.</summary>
        public class GetRequest : ClientServiceRequest<Data.Person>
        {
            public GetRequest(IClientService service, string resourceName) : base(service)
            {
                ResourceName = resourceName;
                InitParameters();
            }

            /// <summary>Reserved expansion: the "/" in "people/me" stays unescaped.</summary>
            [RequestParameter("resourceName", RequestParameterType.Path)]
            public virtual string ResourceName { get; private set; }

            /// <summary>Comma-separated fields to return, e.g. "person.emailAddresses".</summary>
            [RequestParameter("requestMask.includeField", RequestParameterType.Query)]
            public virtual string RequestMaskIncludeField { get; set; }

            public override string MethodName => "get";

            public override string HttpMethod => "GET";

            public override string RestPath => "v1/{+resourceName}";

            /// <summary>
            /// The real GetRequest gives resourceName a pattern of people/ followed by an id and
            /// also offers personFields; this stub sets no pattern and adds only the request mask.
            /// </summary>
            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("resourceName", new Parameter
                {
                    Name = "resourceName",
                    IsRequired = true,
                    ParameterType = "path",
                });
                RequestParameters.Add("requestMask.includeField", new Parameter
                {
                    Name = "requestMask.includeField",
                    IsRequired = false,
                    ParameterType = "query",
                });
            }
        }
    }
}

namespace Google.Apis.PeopleService.v1.Data
{
    public class Person : IDirectResponseSchema
    {
        [JsonProperty("emailAddresses")]
        public virtual IList<EmailAddress> EmailAddresses { get; set; }

        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    public class EmailAddress
    {
        [JsonProperty("value")]
        public virtual string Value { get; set; }
    }
}
