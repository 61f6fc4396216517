/*
 * Holds compile-time constants: a version label string and a SHA-256 hex digest.
 */
namespace MiroNex
{
    internal static class BuildInfo
    {
        public const string Version = "0.3.DL-20261116.071709";
        public const string UnicodeClientSha256 = "9aed62fc21bf8bf44eb9fd60251771182bb98aebb4ab5f6adad885fc021016c8";
    }
}
