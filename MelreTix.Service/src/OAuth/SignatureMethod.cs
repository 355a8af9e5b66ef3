/*
 * Enumerates the three OAuth signature methods: HMAC-SHA1, RSA-SHA1 and plaintext.
 */
namespace MelreTix.Service.OAuth {
    public enum SignatureMethod {
        HMAC_SHA1,
        RSA_SHA1,
        PLAINTEXT
    }
}
