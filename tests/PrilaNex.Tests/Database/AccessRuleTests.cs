using System;
using System.IO;
using System.Linq;
using PrilaNex.AppModel;
using PrilaNex.Database;
using Xunit;

namespace PrilaNex.Tests.Database
{
    public class AccessRuleTests : IClassFixture<FreshDatabase>
    {
        readonly FreshDatabase fresh;
        public AccessRuleTests(FreshDatabase fresh) { this.fresh = fresh; }

        [Fact]
        public void KeyedGrantNarrowsListsAndAdminSeesAll()
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                Activity Create(string name, string schema) => db.CreateActivityAsync(name, "", false, "G", "F", 0, ActivityType.Workbook, "h", new MemoryStream(new byte[] { 1 }), null,
                    new ActivityInput[0], new ActivityOutput[0], Guid.NewGuid(), schema, null, null, 1, 0).Result;
                var sales = Create("Forecast", "Sales");
                var hr = Create("Payroll", "HR");
                long user = db.InsertUserAsync("carol", "Local", null, null, null, null, null, null, null, null, null, null, "", "").Result;
                long admin = db.InsertUserAsync("dave", "Local", null, null, null, null, null, null, null, null, null, null, "", "").Result;
                db.IncludeRolesForUserAsync(admin, new[] { Role.Admin }, null).Wait();

                db.GrantUserRights(user, Right.ViewActivity, "Schema", "sales");
                Assert.Equal(new[] { sales.Id }, db.GetActivitiesWithAccessCheckAsync(user, false, Right.ViewActivity).Result.Select(a => a.Id));
                Assert.Null(db.GetActivityByIdWithAccessCheckAsync(user, false, Right.ViewActivity, hr.Id).Result);
                Assert.Empty(db.GetActivitiesWithAccessCheckAsync(user, false, Right.EditActivity).Result);
                Assert.Equal(2, db.GetActivitiesWithAccessCheckAsync(admin, false, Right.EditActivity).Result.Count);
            }
        }
    }
}
