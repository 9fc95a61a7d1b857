/*
 * Carries a licence-server failure as a LicenseFailure kind, together with the server's code for
 * refusals or the transport cause when the server is unreachable. The constructor is private, so
 * instances come only from the three factory methods. Each factory sets only the fields that apply
 * to its kind and leaves the others null.
 */
using Localization;

namespace Meow.Core
{
    /// <summary>
    /// Raised when the licence server refuses a key, cannot be reached, or is not configured.
    /// </summary>
    public sealed class LicenseServerException : System.Exception
    {
        /// <summary>
        /// Revokes is true only for Refused failures whose Code equals one of three localized
        /// strings, so Unreachable and NotConfigured failures never revoke. Those two factories
        /// build their messages by passing an English and a Chinese text to Language.Translate.
        /// </summary>
        private LicenseServerException(LicenseFailure kind, string code, string reason, string message)
            : base(message)
        {
            Kind = kind;
            Code = code;
            Reason = reason;
        }

        /// <summary>How the situation should be treated.</summary>
        public LicenseFailure Kind { get; }

        /// <summary>Application code from the server, when one was given.</summary>
        public string Code { get; }

        /// <summary>Transport cause, when the server could not be reached.</summary>
        public string Reason { get; }

        /// <summary>Whether the server's refusal withdraws this key.</summary>
        public bool Revokes =>
            Kind == LicenseFailure.Refused
            && (Code == StringTable.LocalizedString189() || Code == StringTable.LocalizedString190() || Code == StringTable.LocalizedString191());

        /// <summary>The server refused this key.</summary>
        public static LicenseServerException Refused(string code, string message)
            => new LicenseServerException(LicenseFailure.Refused, code, null, message);

        /// <summary>The server could not be reached.</summary>
        public static LicenseServerException Unreachable(string why)
            => new LicenseServerException(
                LicenseFailure.Unreachable, null, why, Language.Translate("Could not reach the licence server: " + why + ".", "无法连接授权服务器: " + why + "。"));

        /// <summary>No server and no key — a free install.</summary>
        public static LicenseServerException NotConfigured()
            => new LicenseServerException(
                LicenseFailure.NotConfigured, null, null, Language.Translate("No licence server is configured.", "没有配置授权服务器。"));
    }
}
