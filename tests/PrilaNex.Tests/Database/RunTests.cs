using System;
using System.IO;
using System.Linq;
using PrilaNex.AppModel;
using PrilaNex.Contracts;
using PrilaNex.Database;
using Xunit;

namespace PrilaNex.Tests.Database
{
    public class RunTests : IClassFixture<FreshDatabase>
    {
        readonly FreshDatabase fresh;
        public RunTests(FreshDatabase fresh) { this.fresh = fresh; }

        [Fact]
        public void QueuedRunIsAcquiredOnceAndEnded()
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                var activity = db.CreateActivityAsync("Report", "", false, "G", "F", 0, ActivityType.Workbook, "h", new MemoryStream(new byte[] { 1 }), null,
                    new[] { new ActivityInput { Name = "In" } }, new ActivityOutput[0], Guid.NewGuid(), "Sales", null, null, 1, 0).Result;
                var run = db.QueueActivityRunAsync(activity.Id, activity.Version, new[] { new ActivityRunInput { ActivityParameterId = activity.Id, Value = "x" } }, 7, 2).Result;

                var server = Guid.NewGuid().ToString();
                var acquired = db.AcquireRuns(server, 5, 3, 0, null, null, null, null, 1, out var retryLater);
                Assert.Equal(new[] { run.Id }, acquired.Select(r => r.Id));
                Assert.Equal("Report", acquired[0].Name);
                Assert.False(retryLater);
                Assert.Empty(db.AcquireRuns(Guid.NewGuid().ToString(), 5, 4, 0, null, null, null, null, 1, out _));

                db.SetActivityStartedStatus(run.Id, 5);
                Assert.Equal(ActivityRunStatus.Started, (ActivityRunStatus)Enum.Parse(typeof(ActivityRunStatus), db.GetActivityRunStatusAsync(run.Id).Result));
                db.SetActivityFailedStatus(run.Id, 6, ActivityRunStatus.Failed.ToString(), true);
                var ended = db.GetActivityRunOnly(run.Id);
                Assert.Equal(ActivityRunStatus.Failed, ended.Status);
                Assert.Equal(6, ended.EndTime);
                // The lock went with the end, and nothing is left behind for this server.
                Assert.Empty(db.IdentifyAbandonedRuns(Guid.Parse(server)));
            }
        }

        [Fact]
        public void QueueRefusesStaleVersionAndSecondPendingSingleRun()
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                var activity = db.CreateActivityAsync("Single", "", true, "G", "F", 0, ActivityType.Workbook, "h", new MemoryStream(new byte[] { 1 }), null,
                    new[] { new ActivityInput { Name = "In" } }, new ActivityOutput[0], Guid.NewGuid(), "Sales", null, null, 1, 0).Result;
                // ScheduleRunner reads the inputs after asking without details.
                Assert.Equal("In", db.GetActivityDetailsAsync(activity.Id, false).Result.Inputs.Single().Name);

                var stale = Assert.IsType<QueueActivityException>(Assert.Throws<AggregateException>(() => db.QueueActivityRunAsync(activity.Id, activity.Version + 1).Result).InnerException);
                Assert.Equal(1, stale.Code);
                var run = db.QueueActivityRunAsync(activity.Id, activity.Version).Result;
                var busy = Assert.IsType<QueueActivityException>(Assert.Throws<AggregateException>(() => db.QueueActivityRunAsync(activity.Id).Result).InnerException);
                Assert.Equal(2, busy.Code);
                db.SetActivityFailedStatus(run.Id, 6, ActivityRunStatus.Failed.ToString(), true);
                Assert.NotEqual(run.Id, db.QueueActivityRunAsync(activity.Id).Result.Id);
            }
        }

        [Fact]
        public void RunAndActivityPagesCarryTheActivityLinks()
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                Activity Make(string name) => db.CreateActivityAsync(name, "", false, "G", "F", 0, ActivityType.Workbook, "h", new MemoryStream(new byte[] { 1 }), null,
                    new ActivityInput[0], new ActivityOutput[0], Guid.NewGuid(), "Sales", null, null, 1, 0).Result;
                var source = Make("Source");
                var link = db.CreateActivityLinkAsync(source.Id, Make("Target").Id, "[]", "Next").Result;
                var run = db.QueueActivityRunAsync(source.Id).Result;

                // ActivitiesController.RunActivityFromLink finds the link of a link run among the run's links.
                Assert.Equal(link.Id, db.GetActivityRunAsync(run.Id).Result.ActivityLinks.Single().Id);
                Assert.Equal("Target", db.GetActivityDetailsAsync(source.Id, true).Result.ActivityLinks.Single().LinkedActivityName);
                Assert.Null(db.GetActivityDetailsAsync(source.Id, false).Result.ActivityLinks);
            }
        }

        [Fact]
        public void EmailsOfASingleRunActivityAllQueueAndRunOneAtATime()
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                var activity = db.CreateActivityAsync("Mail", "", true, "G", "F", 0, ActivityType.Workbook, "h", new MemoryStream(new byte[] { 1 }), null,
                    new[] { new ActivityInput { Name = "Email" } }, new ActivityOutput[0], Guid.NewGuid(), "Sales", null, null, 1, 0).Result;
                var inputId = db.GetActivityInputsAsync(activity.Id).Result.Single().Id;
                foreach (var id in new[] { "m1", "m2" })
                    db.InsertOrUpdateEmailTriggerRecord(activity.Id, id, db.UploadFileEntry(id + ".eml", new MemoryStream(new byte[] { 2 }), 10).Id, 10, false);

                db.QueueActivityRunsForEmails(activity.Id, activity.Version, inputId, 11);
                Assert.All(db.GetEmailTriggerRecords(0, new[] { activity.Id }), r => Assert.True(r.Queued));
                Assert.Single(db.AcquireRuns(Guid.NewGuid().ToString(), 5, 12, 0, null, null, null, null, 1, out _), r => r.ActivityId == activity.Id);
                Assert.DoesNotContain(db.AcquireRuns(Guid.NewGuid().ToString(), 5, 13, 0, null, null, null, null, 1, out _), r => r.ActivityId == activity.Id);
            }
        }

        /// <summary>A run queued for an email gives the runner every input in order: the others with their presets, the email input with the file.</summary>
        [Fact]
        public void EmailRunCarriesEveryInputOfTheActivity()
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                var inputs = new[] { new ActivityInput { Name = "Region", PresetValue = "\"EU\"" }, new ActivityInput { Name = "Email" } };
                var activity = db.CreateActivityAsync("Mail2", "", false, "G", "F", 0, ActivityType.Workbook, "h", new MemoryStream(new byte[] { 1 }), null,
                    inputs, new ActivityOutput[0], Guid.NewGuid(), "Sales", null, null, 1, 0).Result;
                var fileId = db.UploadFileEntry("m.eml", new MemoryStream(new byte[] { 2 }), 10).Id;
                db.InsertOrUpdateEmailTriggerRecord(activity.Id, "m", fileId, 10, false);

                db.QueueActivityRunsForEmails(activity.Id, activity.Version, inputs[1].Id, 11);
                var run = db.AcquireRuns(Guid.NewGuid().ToString(), 50, 12, 0, null, null, null, null, 1, out _).Single(r => r.ActivityId == activity.Id);
                Assert.Equal(inputs.Select(i => i.Id), run.Inputs.Select(i => i.ActivityParameterId));
                Assert.Equal(new[] { "\"EU\"", null }, run.Inputs.Select(i => i.PresetValue));
                Assert.Equal(new long?[] { null, fileId }, run.Inputs.Select(i => i.FileId));
            }
        }
    }
}
