/*
 * Mutable license data, shared by reference through LicenseSessionContext. Strings default to
 * empty and both timestamps to DateTimeOffset.MinValue, which means no successful check and no
 * token expiry yet.
 */
using System;

namespace WerWirdMillionaer.Licensing
{
    public sealed class LicenseState
    {
        public string Serial { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public DateTimeOffset LastSuccessfulCheckUtc { get; set; } = DateTimeOffset.MinValue;
        public string AccessToken { get; set; } = string.Empty;
        public DateTimeOffset AccessTokenExpiresUtc { get; set; } = DateTimeOffset.MinValue;
        public bool IsMaster { get; set; }
    }
}
