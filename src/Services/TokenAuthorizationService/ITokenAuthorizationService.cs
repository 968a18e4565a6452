namespace Fenvaza.Bruker.Services.TokenAuthorizationService
{
    /// <summary>
    /// The main interface for the token authorization service
    /// </summary>
    public interface ITokenAuthorizationService
    {
        /// <summary>
        /// Returns the API access token
        /// </summary>
        string IdentityToken { get; }
        /// <summary>
        /// Verifies whether the API key provided matches the application access token.  
        /// </summary>
        /// <param name="accessToken">The API key</param>
        /// <returns>Whether the token matches the application access token</returns>
        bool VerifyApplicationAccessToken(string accessToken);
        bool IsAuthorized { get; }
    }
}
