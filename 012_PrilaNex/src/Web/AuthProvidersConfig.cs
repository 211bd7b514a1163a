using System.Collections.Generic;

namespace PrilaNex.AppModel
{
    /// <summary>
    /// How users may sign in, filled from appSettings and the activeDirectories, saml2, oauth2
    /// and httpSessions files by StartupUtils.ParseAuthProvidersConfig.
    /// </summary>
    public class AuthProvidersConfig
    {
        /// <summary>The "default" directory of activeDirectories, or null when none is set up.</summary>
        public ActiveDirectoryInfo ActiveDirectory { get; set; }
        public bool ProfileDataFromAD { get; set; }
        public bool AllowLocalUsers { get; set; }
        public bool AllowADUsers { get; set; }
        public bool EnableOTP { get; set; }
        /// <summary>"saml2:name" or "oidc:name", or empty.</summary>
        public string PrimarySsoSource { get; set; }
        public bool AllowUserCreationDuringSso { get; set; }
        public bool AllowAdminToSetPassword { get; set; }
        public bool EnableUserApiKeys { get; set; }
        public bool EnforceChangeRef { get; set; }
        public double TokenValidityMins { get; set; }
        public double LockoutPeriodMins { get; set; }
        public int InactivityPeriodDays { get; set; }
        public bool SendOnboardingEmail { get; set; }
        public bool ValidateRequestIP { get; set; }
        public int LoginRequestsPerMinByIP { get; set; }
        public int PasswordResetRequestsPerDay { get; set; }
        public Dictionary<string, Saml2Info> Saml2 { get; set; }
        public Dictionary<string, OAuth2Info> OAuth2 { get; set; }
    }
}
