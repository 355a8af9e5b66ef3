using Obvetro.Common;

namespace MelreTix.Service.Core
{
    /// <summary>
    /// Endpoint access levels: bit indexes into a restricted OAuth token's Permissions, which
    /// Obvetro.Workflow.AppService OAuthService.GenerateRestrictedAccessToken sets from Constants.EndpointAccess numbers.
    /// The pairing follows the tokens the code makes and the endpoints they must reach: the
    /// tokens of mailed file links and of the plug-ins' FileAccessToken (ATTACHMENT_ENDPOINT) open
    /// files/streamexternal, whose only level is GuestUser; guest tokens (GUEST_ENDPOINT) reach the
    /// DefaultUser endpoints a guest's form calls (current contact, files, questions, task
    /// execution); approval tokens carry APPROVAL_ENDPOINT; the token handed to the evaluator
    /// (QUERY_ENDPOINT) reaches the ApiUser endpoints.
    /// </summary>
    public static class EndpointContext
    {
        public const int GuestUser = Constants.EndpointAccess.ATTACHMENT_ENDPOINT;
        public const int ApprovalTokenTask = Constants.EndpointAccess.APPROVAL_ENDPOINT;
        public const int DefaultUser = Constants.EndpointAccess.GUEST_ENDPOINT;
        public const int ApiUser = Constants.EndpointAccess.QUERY_ENDPOINT;
    }
}
