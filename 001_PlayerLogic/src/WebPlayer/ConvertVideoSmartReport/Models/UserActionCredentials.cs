/*
 * Immutable credential facts for one user action; None keeps every value at its default.
 */
namespace PlayerLogic.WebPlayer.ConvertVideoSmartReport.Models
{
    public sealed class UserActionCredentials
    {
        public static readonly UserActionCredentials None = new UserActionCredentials();

        public string Password { get; init; }

        public bool HasUserName { get; init; }

        public bool NeedsUserName { get; init; }

        public bool NeedsPassword { get; init; }
    }
}
