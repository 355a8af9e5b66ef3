/*
 * Error body for REST responses: a data contract named error whose members serialize under their
 * lowercase property names. It carries the message, the stack, the HTTP status with its
 * description, and a referral link with its description.
 */
using System.Net;
using System.Runtime.Serialization;

namespace MelreTix.Service.Contracts
{
    [DataContract(Namespace = "api.workflow.example", Name = "error")]
    public class RestErrorObject
    {
        [DataMember]
        public string errorMessage { get; set; }
        [DataMember]
        public string errorStack { get; set; }
        [DataMember]
        public HttpStatusCode statusCode { get; set; }
        [DataMember]
        public string statusDescription { get; set; }

        [DataMember]
        public string referralUrl { get; set; }
        [DataMember]
        public string referralDescription { get; set; }
    }
}
