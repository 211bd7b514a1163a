using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using MimeKit;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.Database;
using PrilaNex.net;
using PrilaNex.Tests.Database;
using Xunit;

namespace PrilaNex.Tests.Runner
{
    // A queued workbook run as the ActivityRunner takes it (GetWork, DoWork: Workbook.Run on the engine
    // stand-in with the runner's listener), with the shipped ActivityRunner.exe.config: the workbook's
    // cells of the functions the runner serves reach it (mail to the pickup folder, follow-ups queued,
    // files stored and loaded back).
    [Collection("NativeEngine")]
    public class WorkbookRunTests
    {
        [Fact]
        public void AWorkbookRunSendsTheMailOfItsSendEmailCellToThePickupFolder()
        {
            var pickup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "emails");
            var before = Directory.Exists(pickup) ? Directory.GetFiles(pickup, "*.eml") : new string[0];
            using (var fresh = new FreshDatabase())
            {
                Activity activity;
                using (var conn = fresh.Open())
                {
                    var db = fresh.Context(conn);
                    db.CreateActivitySchema("Sales", "Sales");
                    activity = CreateActivity(db, "Sales mail", ActivityType.Workbook, Package(MailBook()));
                }
                var runId = RunQueued(fresh, activity);

                var written = Directory.GetFiles(pickup, "*.eml").Except(before).Single();
                var mail = MimeMessage.Load(written);
                File.Delete(written);
                Assert.Equal("Orders by region", mail.Subject);
                Assert.Equal("bob@example.com", mail.To.Mailboxes.Single().Address);
                Assert.Equal("Sales loaded.", mail.TextBody.TrimEnd());
                using (var conn = fresh.Open())
                    Assert.Equal(ActivityRunStatus.Succeeded, fresh.Context(conn).GetActivityRunOnly(runId).Status);
            }
        }

        // QueueActivity.SK queues the follow-up once the run has succeeded; StoreFile.SK stores the package's file in the
        // user's table, and LoadFile.SK loads it back by the id the cell above it now holds (a failed call would end the run SucceededWarn).
        [Fact]
        public void AWorkbookRunQueuesItsFollowUpAndStoresAFileItLoadsBack()
        {
            using (var fresh = new FreshDatabase())
            {
                long followUpId;
                Activity activity;
                using (var conn = fresh.Open())
                {
                    var db = fresh.Context(conn);
                    db.CreateActivitySchema("Sales", "Sales");
                    CreateFilesTable(conn);
                    var followUp = CreateActivity(db, "Sales follow-up", ActivityType.StoredProcedure, new MemoryStream(new byte[] { 1 }));
                    followUpId = followUp.Id;
                    var book = new HSSFWorkbook();
                    var sheet = book.CreateSheet("Sales");
                    sheet.CreateRow(0).CreateCell(0).SetCellFormula($"QueueActivity.SK(\"Sales follow-up\",\"{followUp.UniqueId}\",\"success\")");
                    sheet.CreateRow(1).CreateCell(0).SetCellFormula("StoreFile.SK(\"report.txt\",\"public\",\"files\")");
                    sheet.CreateRow(2).CreateCell(0).SetCellFormula("LoadFile.SK(A2)");
                    activity = CreateActivity(db, "Sales report", ActivityType.Workbook, Package(book, ("report.txt", "North 250")));
                }
                var runId = RunQueued(fresh, activity);

                using (var conn = fresh.Open())
                {
                    var runs = fresh.Context(conn).GetActivityRunsByWorkflowRunId(runId).Item1;
                    Assert.Equal(new[] { (runId, ActivityRunStatus.Succeeded), (runs[1].Id, ActivityRunStatus.Queued) }, runs.Select(r => (r.Id, r.Status)));
                    Assert.Equal(followUpId, runs[1].ActivityId);
                    var cmd = conn.Connection.CreateCommand();
                    cmd.CommandText = @"select ""Name"" || ': ' || convert_from(lo_get(""Content""), 'UTF8') from public.files";
                    Assert.Equal("report.txt: North 250", cmd.ExecuteScalar());
                }
            }
        }

        // Each sheet's status is a log entry of its own, even when the first write is refused once and retried.
        [Fact]
        public void ALogEntryWrittenOnRetryKeepsItsOwnId()
        {
            using (var fresh = new FreshDatabase())
            {
                Activity activity;
                using (var conn = fresh.Open())
                {
                    var db = fresh.Context(conn);
                    db.CreateActivitySchema("Sales", "Sales");
                    var cmd = conn.Connection.CreateCommand();
                    cmd.CommandText = @"create sequence public.tries; create function public.refuse_once() returns trigger language plpgsql as $$ begin if nextval('public.tries') = 1 then raise exception 'busy'; end if; return new; end $$;
create trigger refuse_once before insert on sk.""ActivityRunLogEntries"" for each row execute function public.refuse_once();";
                    cmd.ExecuteNonQuery();
                    var book = new HSSFWorkbook();
                    book.CreateSheet("Sales").CreateRow(0).CreateCell(0).SetCellFormula("1+1");
                    book.CreateSheet("Costs").CreateRow(0).CreateCell(0).SetCellFormula("2+2");
                    activity = CreateActivity(db, "Sales log", ActivityType.Workbook, Package(book));
                }
                var runId = RunQueued(fresh, activity);
                using (var conn = fresh.Open())
                    Assert.Equal(new[] { (1L, "Sales"), (2L, "Costs") }, fresh.Context(conn).GetActivityRunsByWorkflowRunId(runId).Item2.Select(e => (e.Id, e.SheetName)));
            }
        }

        // The web's update-UI request runs the workbook of an activity version this runner has not run from the queue.
        [Fact]
        public void AnInternalRunLoadsThePackageOfItsActivity()
        {
            using (var fresh = new FreshDatabase())
            {
                Activity activity;
                using (var conn = fresh.Open())
                {
                    var db = fresh.Context(conn);
                    db.CreateActivitySchema("Sales", "Sales");
                    activity = CreateActivity(db, "Sales form", ActivityType.Workbook, Package(MailBook()));
                }
                try
                {
                    // The web names the package's UpdateUI.xlsx; this package's one workbook serves.
                    var result = Runner(fresh).InternalRun(new InternalActivityRunInfo { ActivityId = activity.Id, ActivityUniqueId = activity.UniqueId, ActivityVersion = activity.Version, Inputs = new ActivityRunInput[0], FileName = "Sales.xls" });
                    Assert.Equal(OverallRunStatus.Succeeded, result.Status);
                }
                finally
                {
                    RemoveRunnerFolder(activity);
                }
            }
        }

        // StoreFile.SK on a file not there yet fails; once the file is there, the same path is stored and loads back.
        [Fact]
        public void AFileStoredAfterAFailedStoreLoadsBack()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var path = Path.Combine(dir, "report.txt");
            using (var fresh = new FreshDatabase())
            {
                using (var conn = fresh.Open())
                {
                    var db = fresh.Context(conn);
                    db.CreateActivitySchema("Sales", "Sales");
                    CreateFilesTable(conn);
                    var activity = CreateActivity(db, "Sales files", ActivityType.StoredProcedure, new MemoryStream(new byte[] { 1 }));
                    db.QueueActivityRunAsync(activity.Id, 0, null, 0, DateTime.UtcNow.ToOADate()).Wait();
                }
                var runner = Runner(fresh);
                // The run's listener, as Workbook.Run is given it.
                var listener = (IProgressListener)Activator.CreateInstance(typeof(PrilaNex.ActivityRunner.ActivityRunner).GetNestedType("Helper", BindingFlags.NonPublic),
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { runner.GetWork(1, 0, out _).Single(), runner, CancellationToken.None, dir }, null);
                try
                {
                    listener.StoreFile(path, "public", "files", out var error);
                    Assert.NotEmpty(error);
                    File.WriteAllText(path, "North 250");
                    var id = listener.StoreFile(path, "public", "files", out error);
                    Assert.Empty(error);
                    Assert.Equal("North 250", File.ReadAllText(listener.LoadFile(id, out error)));
                }
                finally
                {
                    Directory.Delete(dir, true);
                }
            }
        }

        // A StartActivity.SK cell given the activity's name where its id belongs, and a SendEmail.SK cell replying to a mail
        // file that is not there, each fail in their own cell with their status; the run goes on and ends SucceededWarn.
        [Fact]
        public void AMalformedActivityIdAndAMissingReplyToFailOnlyTheirCells()
        {
            using (var fresh = new FreshDatabase())
            {
                Activity activity;
                using (var conn = fresh.Open())
                {
                    var db = fresh.Context(conn);
                    db.CreateActivitySchema("Sales", "Sales");
                    var book = new HSSFWorkbook();
                    var sheet = book.CreateSheet("Sales");
                    sheet.CreateRow(0).CreateCell(0).SetCellFormula("StartActivity.SK(\"Sales follow-up\",\"Sales follow-up\")");
                    sheet.CreateRow(1).CreateCell(0).SetCellFormula("SendEmail.SK(\"runner@example.com\",\"bob@example.com\",\"Re: orders\",\"Noted.\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"orders.eml\")");
                    activity = CreateActivity(db, "Sales replies", ActivityType.Workbook, Package(book));
                }
                var runId = RunQueued(fresh, activity);

                using (var conn = fresh.Open())
                {
                    var run = fresh.Context(conn).GetActivityRunAsync(runId).Result;
                    Assert.Equal(ActivityRunStatus.SucceededWarn, run.Status);
                    Assert.Equal(new[] { (0, 97005), (1, 999999) }, run.LogEntries.Where(e => e.StatusCode != 0).Select(e => (e.Row, e.StatusCode)));
                }
            }
        }

        // A package the runner cannot load is marked InternalError when acquired; its run ends Failed, not left running.
        [Fact]
        public void ARunWhosePackageCannotBeLoadedEndsFailed()
        {
            using (var fresh = new FreshDatabase())
            {
                long runId;
                using (var conn = fresh.Open())
                {
                    var db = fresh.Context(conn);
                    db.CreateActivitySchema("Sales", "Sales");
                    var activity = CreateActivity(db, "Sales broken", ActivityType.Workbook, new MemoryStream(new byte[] { 1, 2, 3 }));
                    runId = db.QueueActivityRunAsync(activity.Id, 0, null, 0, DateTime.UtcNow.ToOADate()).Result.Id;
                }
                var runner = Runner(fresh);
                var run = runner.GetWork(1, 0, out _).Single();
                Assert.Equal(ActivityRunStatus.InternalError, run.Status);
                runner.DoWork(run, CancellationToken.None, _ => { });
                using (var conn = fresh.Open())
                    Assert.Equal(ActivityRunStatus.Failed, fresh.Context(conn).GetActivityRunOnly(runId).Status);
            }
        }

        // A queued run given fewer inputs than its workbook declares (a StartActivity.SK cell may give none) runs on the
        // workbook's own value for the rest and ends Succeeded.
        [Fact]
        public void ARunGivenFewerInputsThanItsWorkbookDeclaresSucceeds()
        {
            using (var fresh = new FreshDatabase())
            {
                Activity activity;
                using (var conn = fresh.Open())
                {
                    var db = fresh.Context(conn);
                    db.CreateActivitySchema("Sales", "Sales");
                    var book = new HSSFWorkbook();
                    book.CreateSheet("Sales").CreateRow(0).CreateCell(1).SetCellValue("North");
                    var region = new ActivityInputInfo { Name = "Region", SheetName = "Sales", Row = 0, Col = 1, Height = 1, Width = 1, RangeType = RangeType.Cell,
                        CellUsages = new[] { CellValueUsage.Text }, Specifications = new[] { ActivityInputSpecification.Optional }, Blanks = new[] { true } };
                    activity = CreateActivity(db, "Sales region", ActivityType.Workbook, Package(book, new[] { region }));
                }
                var runId = RunQueued(fresh, activity);
                using (var conn = fresh.Open())
                    Assert.Equal(ActivityRunStatus.Succeeded, fresh.Context(conn).GetActivityRunOnly(runId).Status);
            }
        }

        /// <summary>An activity of the Sales schema's Reports group, made from the package.</summary>
        static Activity CreateActivity(DbContext db, string name, ActivityType type, Stream package) =>
            db.CreateActivityAsync(name, "", false, "Reports", "Sales", 0, type, "h", package, null,
                new ActivityInput[0], new ActivityOutput[0], Guid.NewGuid(), "Sales", null, null, 1, 0).Result;

        /// <summary>The user's table StoreFile.SK and LoadFile.SK are given: public.files.</summary>
        static void CreateFilesTable(ScopedDbConnection conn)
        {
            var cmd = conn.Connection.CreateCommand();
            cmd.CommandText = @"create table public.files (""Id"" citext primary key, ""Name"" text not null, ""Compression"" text not null, ""Created"" double precision not null, ""Content"" oid)";
            cmd.ExecuteNonQuery();
        }

        /// <summary>Queues a run of the activity, which the runner takes and does; returns the run's id.</summary>
        static long RunQueued(FreshDatabase fresh, Activity activity)
        {
            long runId;
            using (var conn = fresh.Open())
                runId = fresh.Context(conn).QueueActivityRunAsync(activity.Id, 0, null, 0, DateTime.UtcNow.ToOADate()).Result.Id;
            try
            {
                var runner = Runner(fresh);
                runner.DoWork(runner.GetWork(1, 0, out _).Single(), CancellationToken.None, _ => { });
                return runId;
            }
            finally
            {
                RemoveRunnerFolder(activity);
            }
        }

        /// <summary>Deletes the runner's folder of the activity under the test output, and sets the engine as the other tests have it.</summary>
        static void RemoveRunnerFolder(Activity activity)
        {
            var folder = ProcRunner.GetActivityFolderPath(activity.Id, activity.Version);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Workbook.Initialize(Path.GetTempPath(), AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>The ActivityRunner with the shipped ActivityRunner.exe.config, pointed at the fresh database.</summary>
        static PrilaNex.ActivityRunner.ActivityRunner Runner(FreshDatabase fresh)
        {
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ActivityRunner.exe.config") }, ConfigurationUserLevel.None);
            configuration.ConnectionStrings.ConnectionStrings["PrilaNex"].ConnectionString = TestDb.ConnectionStringFor(fresh.Name);
            var runner = new PrilaNex.ActivityRunner.ActivityRunner(() => { }, new PrilaNex.ActivityRunner.ConfigSettings(configuration), null);
            Assert.True(runner.Initialize());
            return runner;
        }

        /// <summary>
        /// Sales.xls, whose SendEmail.SK cell takes the address in B1. (An .xls: NPOI writes and reads an .xlsx through
        /// SharpZipLib, which fails under Mono once AngleSharp has registered its code pages in the process.)
        /// </summary>
        static HSSFWorkbook MailBook()
        {
            var book = new HSSFWorkbook();
            var sheet = book.CreateSheet("Sales");
            sheet.CreateRow(0).CreateCell(1).SetCellValue("bob@example.com");
            sheet.CreateRow(1).CreateCell(1).SetCellFormula("SendEmail.SK(\"runner@example.com\",B1,\"Orders by region\",\"Sales loaded.\")");
            return book;
        }

        /// <summary>A workbook activity's package: the workbook as Sales.xls, the files beside it, PrilaNexConfig.json.</summary>
        static Stream Package(HSSFWorkbook book, params (string Name, string Text)[] files) => Package(book, new ActivityInputInfo[0], files);

        /// <summary>The package with the inputs its PrilaNexConfig.json declares.</summary>
        static Stream Package(HSSFWorkbook book, ActivityInputInfo[] inputs, params (string Name, string Text)[] files)
        {
            var package = new MemoryStream();
            using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
            {
                using (var entry = zip.CreateEntry("Sales.xls").Open())
                    book.Write(entry);
                foreach (var file in files)
                    using (var entry = new StreamWriter(zip.CreateEntry(file.Name).Open()))
                        entry.Write(file.Text);
                using (var entry = new StreamWriter(zip.CreateEntry("PrilaNexConfig.json").Open()))
                    entry.Write(JsonConvert.SerializeObject(new ActivityInfo { MainFileName = "Sales.xls", Type = ActivityType.Workbook, InputInfos = inputs, OutputInfos = new ActivityOutputInfo[0] }));
            }
            package.Position = 0;
            return package;
        }
    }
}
