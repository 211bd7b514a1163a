using System;
using PrilaNex.Database;
using Xunit;

namespace PrilaNex.Tests.Database
{
    public class LoginTokenTests : IClassFixture<FreshDatabase>
    {
        readonly FreshDatabase fresh;
        public LoginTokenTests(FreshDatabase fresh) { this.fresh = fresh; }

        [Fact]
        public void TokenVerifiesUntilRenewedOrExpired()
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                var now = DateTime.UtcNow.ToOADate();
                var session = Guid.NewGuid();
                Assert.Null(db.InsertLoginTokenAsync(3, "tok-old", now - 2, 1, Guid.NewGuid(), "10.0.0.1", "").Result);
                // The second login returns the first, and ends it: unused for longer than its validity.
                Assert.Equal("tok-old", db.InsertLoginTokenAsync(3, "tok-1", now, 1, session, "10.0.0.1", "").Result.Token);

                var verified = db.VerifyLoginTokenAsync("tok-1").Result;
                Assert.Equal(3, verified.UserId);
                Assert.Equal(session, verified.UniqueId);
                Assert.Null(db.VerifyLoginTokenAsync("tok-old").Result);
                Assert.Null(db.VerifyLoginTokenAsync("unknown").Result);

                // Renewal ends the old token; the new one carries the session on.
                Assert.Equal(session, db.RenewLoginTokenAsync("tok-1", now + 0.1, "tok-2", "10.0.0.1").Result.UniqueId);
                Assert.Null(db.VerifyLoginTokenAsync("tok-1").Result);
                Assert.Equal(session, db.VerifyLoginTokenAsync("tok-2").Result.UniqueId);
                Assert.Null(db.RenewLoginTokenAsync("tok-1", now + 0.2, "tok-3", "10.0.0.1").Result);
            }
        }

        [Fact]
        public void LoginRestartsTheFailedLoginCount()
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                var id = db.InsertUserAsync("ann", "Local", "Ann", null, "Lee", "ann@example.com", "h", "s", null, null, null, null, null, null).Result;
                db.RecordFailedLoginAttemptAsync(id, 100.1, 3).Wait();
                db.RecordFailedLoginAttemptAsync(id, 100.2, 3).Wait();
                db.InsertLoginTokenAsync(id, "tok-ann", 100.3, 1, Guid.NewGuid(), null, "").Wait();
                db.RecordFailedLoginAttemptAsync(id, 100.4, 3).Wait();

                var user = db.GetUserWithLockoutByUserNameAsync("ann", 100).Result;
                Assert.Equal(100.3, user.LastSuccessfulLoginTime);
                Assert.False(user.LockedOut);
            }
        }
    }
}
