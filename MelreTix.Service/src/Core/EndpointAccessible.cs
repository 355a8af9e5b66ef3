/*
 * Enumerates six named access modes, ranging from user-bound to open.
 */
namespace MelreTix.Service.Core {
    public enum EndpointAccessible {
        ByUser,
        ByConsumerToken,
        ByConsumerSigned,
        ByConsumer,
        Open,
        ByUserUnsigned
    }
}
