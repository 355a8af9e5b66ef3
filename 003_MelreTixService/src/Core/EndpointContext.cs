using Obvetro.Common;

namespace MelreTix.Service.Core
{
    /// <summary>
    /// Endpoint access levels: bit indexes into a restricted OAuth token's Permissions, which
    /// 004 OAuthService.GenerateRestrictedAccessToken sets from Constants.EndpointAccess numbers.
    /// The pairing follows the levels the endpoints list: guest and approval tokens carry
    /// GUEST_ENDPOINT and APPROVAL_ENDPOINT; attachment-link tokens (ATTACHMENT_ENDPOINT) open
    /// files/stream, whose levels are GuestUser and DefaultUser; the token handed to the
    /// evaluator (QUERY_ENDPOINT) reaches `query`, whose levels are ApiUser and DefaultUser.
    /// </summary>
    public static class EndpointContext
    {
        public const int GuestUser = Constants.EndpointAccess.GUEST_ENDPOINT;
        public const int ApprovalTokenTask = Constants.EndpointAccess.APPROVAL_ENDPOINT;
        public const int DefaultUser = Constants.EndpointAccess.ATTACHMENT_ENDPOINT;
        public const int ApiUser = Constants.EndpointAccess.QUERY_ENDPOINT;
    }
}
