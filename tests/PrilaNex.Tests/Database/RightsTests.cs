using System;
using System.IO;
using System.Linq;
using PrilaNex.AppModel;
using PrilaNex.Database;
using Xunit;

namespace PrilaNex.Tests.Database
{
    public class RightsTests : IClassFixture<FreshDatabase>
    {
        readonly FreshDatabase fresh;
        public RightsTests(FreshDatabase fresh) { this.fresh = fresh; }

        [Fact]
        public void GrantGivesAccessDenyAndAbsenceRefuse()
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                long granted = db.InsertUserAsync("ann", "Local", "Ann", null, "A", null, null, null, null, null, null, null, "", "").Result;
                long other = db.InsertUserAsync("bob", "Local", "Bob", null, "B", null, null, null, null, null, null, null, "", "").Result;

                db.GrantUserRights(granted, Right.RunActivity, "", "");
                Assert.True(db.HasAccessAsync(granted, false, Right.RunActivity).Result);
                Assert.False(db.HasAccessAsync(other, false, Right.RunActivity).Result);
                // Not for internet requests while the internet user holds nothing.
                Assert.False(db.HasAccessAsync(granted, true, Right.RunActivity).Result);

                // A role grant reaches its members; a user's own deny outweighs it.
                db.CreateRoleAsync("Runners", null).Wait();
                db.GrantRoleRights("Runners", Right.ViewActivity, "", "");
                db.IncludeUsersInRoleAsync("Runners", new[] { other }, null).Wait();
                Assert.True(db.HasAccessAsync(other, false, Right.ViewActivity).Result);
                db.UpdateUserRightsAsync(new[] { other }, Right.ViewActivity, "", "", RightUpdateType.Deny, null).Wait();
                Assert.False(db.HasAccessAsync(other, false, Right.ViewActivity).Result);
            }
        }

        [Fact]
        public void AKeyAnyoneCanWriteIsAnInvalidLicence()
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                const string madeUp = "{\"Company\":\"Anyone\",\"Expiry\":99999}";
                Assert.Null(db.FromLicenseString(madeUp).Company);
                Assert.Equal(1, db.RenewLicenseAsync(madeUp).Result);
                Assert.Equal(ServerLicenseStatus.Expired, db.GetLicense().Status);
            }
        }

        [Fact]
        public void ProductRightsCanBeManagedOnANewDatabase()
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                long manager = db.InsertUserAsync("max", "Local", "Max", null, "M", null, null, null, null, null, null, null, "", "").Result;
                long other = db.InsertUserAsync("liz", "Local", "Liz", null, "L", null, null, null, null, null, null, null, "", "").Result;
                db.GrantUserRights(manager, Right.ManageUserRights, "", "");

                // The web's grant endpoint asks this before granting sk.RunActivity.
                Assert.Single(db.CanManageRightAsync(manager, false, Right.RunActivity).Result);
                Assert.Empty(db.CanManageRightAsync(other, false, Right.RunActivity).Result);
            }
        }

        [Fact]
        public void SpecificRightsShowAColumnTheJoinAlsoUses()
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                db.CreateActivitySchemaAsync("Sales", "Sales team").Wait();
                var activity = db.CreateActivityAsync("Forecast", "", false, "G", "F", 0, ActivityType.Workbook, "h", new MemoryStream(new byte[] { 1 }), null,
                    new ActivityInput[0], new ActivityOutput[0], Guid.NewGuid(), "Sales", null, null, 1, 0).Result;
                // Schema is shown, and the module's display name is joined on it.
                db.CreateRightAsync("test.ViewForecast", null, "sk", "Activities", "Id", @"{""Columns"":[""Name"",""Schema""],
                    ""JoinedColumns"":[{""Name"":""DisplayName"",""Schema"":""sk"",""Table"":""ActivitySchemas"",""Joins"":[{""Item1"":""Schema"",""Item2"":""Name""}]}]}").Wait();

                var info = db.GetSpecificRightsAsync("test.ViewForecast", "Id").Result.SpecificInfos.Single(i => i.ForUsers);
                Assert.Equal((activity.Id.ToString(), "Forecast", "Sales", "Sales team"), (info.KeyColumnValue, info.DisplayValue1, info.DisplayValue2, info.DisplayValue3));
            }
        }
    }
}
