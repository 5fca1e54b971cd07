/*
 * Supplies Graph SDK requests with MSAL access tokens and keeps the last token result as the
 * sign-in state. GetAuthenticationAsync first tries the token cache silently for the first cached
 * account. If that fails it falls back to an interactive account picker, unless the caller asks
 * for silent only. The result it stores decides IsAuthorised, Token and AccountName, and whether
 * GetServiceClient hands out a client. Each Graph request made through such a client runs
 * AuthenticateRequestAsync, which takes the same path, so a request can itself raise the
 * interactive prompt when the cached token can't be renewed.
 */
using Microsoft.Identity.Client;
using Microsoft.Graph;

using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Linq;
using System.Collections.Generic;

namespace GraphLib
{
    /// <summary>
    /// Implements the IAuthenticationProvider interface from the graph client lib, uses MSAL 
    /// to provide the bearer token on an authentication request. Uses interactive auth.
    /// </summary>
    public class MsalAuthenticationProvider : IAuthenticationProvider
    {
        private IPublicClientApplication _clientApplication;
        private string[] _scopes;
        /// <summary>
        /// Null until a token is acquired and again after Logout; a failed attempt leaves any
        /// earlier value in place.
        /// </summary>
        public AuthenticationResult AuthResult { get; private set;  }

        public MsalAuthenticationProvider(IPublicClientApplication pca, string[] scopes)
        {
            _clientApplication = pca;
            _scopes = scopes;
        }

        public bool IsAuthorised => AuthResult != null;
        public void Logout()
        {
            AuthResult = null;
        }

        public GraphServiceClient GetServiceClient
        {
            get
            {
                if (!IsAuthorised)
                {
                    return null;
                }
                // A new client is built on each access, and each one uses this provider to
                // authenticate its requests.
                return new GraphServiceClient(this);
            }
        }

        public string Token
        {
            get
            {
                if (!IsAuthorised)
                {
                    return null;
                }
                return AuthResult.AccessToken;
            }
        }

        public string AccountName
        {
            get
            {
                if (!IsAuthorised)
                {
                    return null;
                }

                // The account's sign-in name, taken from the token result.
                return AuthResult.Account.Username;
            }
        }


        public async Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            AuthenticationResult authResult = await GetAuthenticationAsync(false);
            // add the token to the request
            if (authResult != null)
            {
                // CreateAuthorizationHeader gives the scheme and token as one string, which Parse
                // splits back into a header value. When no token was obtained, the request goes
                // out with no Authorization header.
                string token = authResult.CreateAuthorizationHeader();
                request.Headers.Authorization = AuthenticationHeaderValue.Parse(token);
            }
        }

        public async Task<AuthenticationResult> GetAuthenticationAsync(bool silentonly)
        {
            // Only the first cached account is tried; with an empty cache it is null, and the
            // silent call then throws MsalUiRequiredException.
            IEnumerable<IAccount> accounts = await _clientApplication.GetAccountsAsync();
            try
            {
                AuthResult = await _clientApplication.AcquireTokenSilent(_scopes, accounts.FirstOrDefault()).ExecuteAsync();
                return AuthResult;
            }
            catch (MsalUiRequiredException)
            {
                try
                {
                    // With silentonly set, the UI-required case falls through to the final return
                    // of null.
                    if (!silentonly)
                    {
                        // UI required so call AcquireTokenInteractive(). Will
                        // get a browser box and present the user with selectable list of active accounts
                        AuthResult = await _clientApplication.AcquireTokenInteractive(_scopes)
                                .WithPrompt(Prompt.SelectAccount)
                                                .WithAccount(accounts.FirstOrDefault())
                                                .ExecuteAsync();
                        return AuthResult;
                    }
                }
                catch (MsalException msalex)
                {
                    Console.WriteLine("AITH EXCEPTION" + msalex.ToString());
                    // Interactive failures, such as the user cancelling, come back as null rather
                    // than as an exception.
                    return null;
                }
            }
            catch (Exception)
            {
                // Any other failure, such as no network, reaches the caller instead of a request
                // with no token.
                throw;
            }
            return null;
        }

        /// <summary>
        /// Removes the first cached account from the token cache and ignores MSAL failures; it does
        /// not clear AuthResult.
        /// </summary>
        internal async Task SignoutAsync()
        {
            IEnumerable<IAccount> accounts = await _clientApplication.GetAccountsAsync();

            if (accounts.Any())
            {
                try
                {
                    await _clientApplication.RemoveAsync(accounts.FirstOrDefault());
                }
                catch (MsalException)
                {
                }
            }
        }
    }
}
