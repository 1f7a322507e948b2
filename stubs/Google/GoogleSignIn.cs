// Stand-in for Google Sign-In for Unity (namespace Google): signing in answers with the Google account named by the
// environment variable GOOGLE_EMAIL (user id and tokens derived from it); with none set, the sign-in is cancelled, as
// when the person closes the account picker. Only `using Google;` appears in src; this is the plugin's surface.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace Google
{
    public enum GoogleSignInStatusCode { SuccessCached = -1, Success = 0, ApiNotConnected = 1, Canceled = 2, Interrupted = 3, InvalidAccount = 4, Timeout = 5, DeveloperError = 6, InternalError = 7, NetworkError = 8, Error = 9 }

    public class GoogleSignInConfiguration
    {
        public string WebClientId;
        public bool RequestIdToken;
        public bool RequestEmail;
        public bool RequestAuthCode;
        public bool RequestProfile = true;
        public bool UseGameSignIn;
    }

    public class GoogleSignInUser
    {
        public string AuthCode { get; internal set; }
        public string Email { get; internal set; }
        public string IdToken { get; internal set; }
        public string DisplayName { get; internal set; }
        public string GivenName { get; internal set; }
        public string UserId { get; internal set; }
    }

    public class GoogleSignIn
    {
        public class SignInException : Exception
        {
            public GoogleSignInStatusCode Status { get; }
            public SignInException(GoogleSignInStatusCode status, string message) : base(message) { Status = status; }
        }

        static GoogleSignIn instance;
        GoogleSignInUser user;

        public static GoogleSignInConfiguration Configuration { get; set; } = new GoogleSignInConfiguration();
        public static GoogleSignIn DefaultInstance => instance ??= new GoogleSignIn();

        public Task<GoogleSignInUser> SignIn()
        {
            var email = Environment.GetEnvironmentVariable("GOOGLE_EMAIL");
            if (string.IsNullOrEmpty(email))
                return Task.FromException<GoogleSignInUser>(new SignInException(GoogleSignInStatusCode.Canceled, "Sign-in cancelled"));
            var id = BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant())), 0).ToString();
            var local = email.Split('@')[0];
            var given = local.Length > 0 ? char.ToUpperInvariant(local[0]) + local.Substring(1) : local;
            // The IdToken built below is plain Base64 JSON with no header or signature, unlike the
            // signed JWT that Google returns.
            user = new GoogleSignInUser
            {
                Email = Configuration.RequestEmail || Configuration.UseGameSignIn ? email : null,
                UserId = id,
                DisplayName = Configuration.RequestProfile ? given : null,
                GivenName = Configuration.RequestProfile ? given : null,
                IdToken = Configuration.RequestIdToken ? Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"sub\":\"{id}\",\"email\":\"{email}\",\"aud\":\"{Configuration.WebClientId}\"}}")) : null,
                AuthCode = Configuration.RequestAuthCode ? "auth-" + id : null,
            };
            Debug.Log("[Google] signed in as " + email);
            return Task.FromResult(user);
        }


        public void SignOut() => user = null;

    }
}
