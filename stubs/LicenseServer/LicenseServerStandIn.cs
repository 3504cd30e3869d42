/*
 * STAND-IN for the Keygen licensing server, which can't be had here. It is not the real service:
 * an HttpListener on 127.0.0.1 that reads POST /v1/accounts/{account}/licenses/actions/validate-key
 * requests as the API does (a JSON body with meta.key) and refuses every key, with meta.valid false,
 * a code and a detail that names the key it was asked about. Other paths get 404, a body without a
 * key 400. Tests start it on a port of their choosing; run alone it takes the port as its argument.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LicenseServerStandIn
{
    /// <summary>
    /// No key is ever accepted here, so data is always written as null and the validator's success
    /// path, with its expiry and holder name, is never reached through this stub. Keygen instead
    /// answers a key it holds with meta.valid true and the license's attributes in data.
    /// </summary>
    public sealed class LicenseServer : IDisposable
    {
        private static readonly Regex ValidateKeyPath =
            new Regex("^/v1/accounts/[^/]+/licenses/actions/validate-key/?$");

        private readonly HttpListener _listener = new HttpListener();

        public LicenseServer(int port)
        {
            ApiBaseUrl = "http://127.0.0.1:" + port + "/v1";
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public string ApiBaseUrl { get; }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8089;
            using (LicenseServer server = new LicenseServer(port))
            {
                Console.WriteLine("Licence server stand-in listening at " + server.ApiBaseUrl + "; Enter stops it.");
                Console.ReadLine();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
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

                using (HttpListenerResponse response = context.Response)
                {
                    response.ContentType = "application/vnd.api+json";
                    Answer answer = Handle(context.Request, out int status);
                    response.StatusCode = status;
                    new DataContractJsonSerializer(typeof(Answer)).WriteObject(response.OutputStream, answer);
                }
            }
        }

        private static Answer Handle(HttpListenerRequest request, out int status)
        {
            if (request.HttpMethod != "POST" || !ValidateKeyPath.IsMatch(request.Url.AbsolutePath))
            {
                status = 404;
                return Error("NOT_FOUND", "No route matches " + request.HttpMethod + " " + request.Url.AbsolutePath + ".");
            }

            Question question = null;
            try
            {
                question = new DataContractJsonSerializer(typeof(Question)).ReadObject(request.InputStream) as Question;
            }
            catch (SerializationException)
            {
            }

            if (question?.Meta?.Key == null)
            {
                status = 400;
                return Error("PARAMETER_MISSING", "The request body holds no meta.key.");
            }

            status = 200;
            return new Answer
            {
                Meta = new Meta
                {
                    Valid = false,
                    Code = "NOT_FOUND",
                    Detail = "the license key '" + question.Meta.Key + "' does not exist"
                }
            };
        }

        private static Answer Error(string code, string detail)
        {
            return new Answer { Errors = new[] { new ErrorEntry { Code = code, Detail = detail } } };
        }

        [DataContract]
        private sealed class Question
        {
            [DataMember(Name = "meta")]
            public QuestionMeta Meta { get; set; }
        }

        [DataContract]
        private sealed class QuestionMeta
        {
            [DataMember(Name = "key")]
            public string Key { get; set; }
        }

        [DataContract]
        private sealed class Answer
        {
            [DataMember(Name = "meta", EmitDefaultValue = false)]
            public Meta Meta { get; set; }

            [DataMember(Name = "data")]
            public object Data { get; set; }

            [DataMember(Name = "errors", EmitDefaultValue = false)]
            public ErrorEntry[] Errors { get; set; }
        }

        [DataContract]
        private class ErrorEntry
        {
            [DataMember(Name = "code")]
            public string Code { get; set; }

            [DataMember(Name = "detail")]
            public string Detail { get; set; }
        }

        [DataContract]
        private sealed class Meta : ErrorEntry
        {
            [DataMember(Name = "valid")]
            public bool Valid { get; set; }
        }
    }
}
