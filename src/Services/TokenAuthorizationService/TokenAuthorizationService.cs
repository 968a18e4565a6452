/*
 * Validates an application access token by joining the identity token and the supplied token,
 * Base64-decoding the result, hashing it with SHA-512 and re-encoding it. The token is valid when
 * this equals the stored hash, and VerifyApplicationAccessToken also stores the outcome in
 * IsAuthorized.
 */
using System;
using System.Security.Cryptography;
using Fenvaza.Bruker.Services.LoggingService;

namespace Fenvaza.Bruker.Services.TokenAuthorizationService
{
    public class TokenAuthorizationService : ITokenAuthorizationService
    {
        public string IdentityToken => @"IDENTITY_TOKEN_PLACEHOLDER";

        public bool IsAuthorized { get; private set; }

        private string AccessTokenHash =>
            @"ACCESS_TOKEN_HASH_PLACEHOLDER";

        public bool VerifyApplicationAccessToken(string accessToken) => IsAuthorized = IsApplicationAccessTokenValid(accessToken);

        public bool IsApplicationAccessTokenValid(string applicationAccessToken)
        {
            Log.Info("Verifying application token");
            using (var sha512 = new SHA512Managed())
            {
                // FromBase64String throws FormatException when the joined string isn't valid
                // Base64, so such input ends in an exception rather than false.
                var hashedToken =
                    Convert.ToBase64String(sha512.ComputeHash(Convert.FromBase64String(IdentityToken + applicationAccessToken)));
                Log.Info("Application token is " + (hashedToken == AccessTokenHash ? "Valid" : "Invalid"));
                return hashedToken == AccessTokenHash;
            }
        }
    }
}
