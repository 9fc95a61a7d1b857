/*
 * The names of the licence server's routes and JSON fields, shared by LicenseClient and the
 * licence-server stand-in. ServerUrlSetting is read from the MEOW_LICENSE_SERVER environment
 * variable, so the server address is a setting and not a fixed address.
 */
namespace Licensing
{
    public static class LicenseIds
    {
        public static string ServerUrlSetting => Environment.GetEnvironmentVariable("MEOW_LICENSE_SERVER") ?? "";

        public static string Platform => LicenseClient.PlatformName;

        public static class Endpoints
        {
            public const string Lease = "lease";
            public const string Renew = "renew";
            public const string Release = "release";
        }

        public static class Fields
        {
            public const string Key = "key";
            public const string Machine = "machine";
            public const string AttestationKey = "attestation_key";
            public const string Platform = "platform";
            public const string IntegrityToken = "integrity_token";
            public const string Error = "error";
            public const string ErrorCode = "code";
            public const string ErrorMessage = "message";
            public const string Lease = "lease";
            public const string ServerPubkey = "server_pubkey";
        }

        public static class RefusalCodes
        {
            public const string ReplayRejected = "replay_rejected";
        }
    }
}
