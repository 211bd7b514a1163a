using System;
using System.Globalization;
using Xunit;
using User = PrilaNex.Web.Identity.User;

namespace PrilaNex.Tests.Web
{
    /// <summary>The security stamp a local user's password change stores, as UserStore writes it and User reads it back.</summary>
    public class UserTests
    {
        [Fact]
        public void StampDatesReadBackUnderAFrenchCulture()
        {
            var held = CultureInfo.CurrentCulture;
            // French month abbreviations ("déc.", "févr.") differ from the English ones.
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                var set = new DateTime(2024, 12, 3, 10, 20, 30, DateTimeKind.Utc);
                var reactivated = new DateTime(2025, 2, 4, 5, 6, 7, DateTimeKind.Utc);
                var user = new User { SecurityStamp = User.FormatSecurityStamp(Guid.NewGuid().ToString(), set, null, reactivated) };
                Assert.Equal(set, user.PasswordSetDateUtc);
                Assert.Equal(reactivated, user.ReactivationDateUtc);
            }
            finally
            {
                CultureInfo.CurrentCulture = held;
            }
        }
    }
}
