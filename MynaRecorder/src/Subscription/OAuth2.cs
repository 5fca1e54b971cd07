using MynaData;
using MynaDataCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace MynaRecorder.Subscription
{
    /// <summary>
    /// What the licence server gives on sign-in; both strings are empty when signed out.
    /// </summary>
    class SubscriberToken
    {
        public static readonly SubscriberToken None = new SubscriberToken("", "");

        public SubscriberToken(string subscriberId, string accessToken)
        {
            SubscriberId = subscriberId;
            AccessToken = accessToken;
        }

        public string SubscriberId { get; }
        public string AccessToken { get; }
    }

    /// <summary>
    /// Signs in to the Myna subscription by the OAuth2 authorization-code flow: the browser shows the
    /// licence server's sign-in page, which redirects to a listener on this machine with a code, and the
    /// code is exchanged for a token. Only a token from the server authorises; nothing is stored, so each
    /// start of the program begins signed out.
    /// </summary>
    class OAuth2
    {
        private const string CLIENT_ID = "MynaRecorder";

        /// <summary>
        /// How long the browser is given to come back from the sign-in page.
        /// </summary>
        private static readonly TimeSpan SIGN_IN_WAIT = TimeSpan.FromMinutes(3);

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private static readonly OAuth2 _instance = new OAuth2();

        public static OAuth2 Instance()
        {
            return _instance;
        }

        /// <summary>
        /// Never null: SubscriberToken.None when signed out.
        /// </summary>
        public SubscriberToken SubscriberToken { get; private set; } = SubscriberToken.None;

        public bool IsAuthorised => SubscriberToken.AccessToken != "";

        public void SignOut()
        {
            SubscriberToken = SubscriberToken.None;
        }

        /// <summary>
        /// Runs the whole sign-in against the endpoints of App.config. Any refusal or failure leaves it
        /// signed out and is shown in a message box owned by owner.
        /// </summary>
        public async Task SignIn(MainWindow owner)
        {
            SignOut();
            try
            {
                var prefs = new UserPrefs();
                string redirectUri;
                string code;
                string state = Guid.NewGuid().ToString("N");
                using (var listener = StartListener(out redirectUri))
                {
                    Process.Start(AuthorizeUrl(prefs.AuthorizationEndpoint, redirectUri, state));
                    code = await ReceiveCode(listener, state, SIGN_IN_WAIT);
                }
                SubscriberToken = await RequestToken(prefs.TokenRequestURI, code, redirectUri);
                MynaGlobal.Log.Info("Subscription: signed in as " + SubscriberToken.SubscriberId);
            }
            catch (Exception ex)
            {
                SignOut();
                MynaGlobal.Log.Error("Subscription sign-in failed: " + ex.Message);
                MessageBox.Show(owner, ex.Message, "Subscription sign-in", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Starts a listener on a free loopback port; redirectUri is its address. The prefix names
        /// localhost, where Windows lets a user without admin rights listen, and not an address.
        /// </summary>
        internal static HttpListener StartListener(out string redirectUri)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            redirectUri = $"http://localhost:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(redirectUri);
            listener.Start();
            return listener;
        }

        internal static string AuthorizeUrl(string authorizationEndpoint, string redirectUri, string state)
        {
            return authorizationEndpoint + (authorizationEndpoint.Contains("?") ? "&" : "?")
                + "response_type=code&client_id=" + CLIENT_ID
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                + "&state=" + Uri.EscapeDataString(state);
        }

        /// <summary>
        /// Waits for the redirect from the sign-in page, answers the browser with a short page and
        /// returns the code. Throws on an error parameter, a state other than the one sent, no code or
        /// no redirect within wait.
        /// </summary>
        internal static async Task<string> ReceiveCode(HttpListener listener, string state, TimeSpan wait)
        {
            var next = listener.GetContextAsync();
            if (await Task.WhenAny(next, Task.Delay(wait)) != next)
                throw new TimeoutException("The sign-in page did not answer within " + wait.TotalMinutes + " minutes.");

            HttpListenerContext context = await next;
            var query = context.Request.QueryString;
            string code = query["code"];
            string reason = query["error"] != null ? $"{query["error"]}: {query["error_description"]}"
                : query["state"] != state ? "the answer does not belong to this sign-in"
                : string.IsNullOrEmpty(code) ? "no code was given"
                : null;

            string text = reason == null ? "Sign-in received." : "Sign-in refused: " + reason;
            byte[] page = Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Myna Recorder</title></head><body><p>"
                + WebUtility.HtmlEncode(text) + "</p><p>You can close this page and return to Myna Recorder.</p></body></html>");
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = page.Length;
            await context.Response.OutputStream.WriteAsync(page, 0, page.Length);
            context.Response.Close();

            if (reason != null)
                throw new InvalidOperationException("Sign-in refused: " + reason);
            return code;
        }

        /// <summary>
        /// Exchanges the code for a token. Throws when the server refuses or its answer lacks
        /// access_token or subscriber_id.
        /// </summary>
        internal static async Task<SubscriberToken> RequestToken(string tokenRequestUri, string code, string redirectUri)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", code },
                { "redirect_uri", redirectUri },
                { "client_id", CLIENT_ID },
            });
            using (var response = await Http.PostAsync(tokenRequestUri, form))
            {
                string body = await response.Content.ReadAsStringAsync();
                JObject json = null;
                try
                {
                    json = JObject.Parse(body);
                }
                catch (JsonException)
                {
                    // Not JSON: the status code and body say what happened.
                }

                if (!response.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Token request refused ({(int)response.StatusCode}): "
                        + (json == null ? body : $"{json["error"]}: {json["error_description"]}"));

                string accessToken = (string)json?["access_token"];
                string subscriberId = (string)json?["subscriber_id"];
                if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(subscriberId))
                    throw new InvalidOperationException("The token answer holds no access_token or subscriber_id.");
                return new SubscriberToken(subscriberId, accessToken);
            }
        }
    }
}
