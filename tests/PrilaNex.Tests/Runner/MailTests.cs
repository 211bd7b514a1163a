using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MimeKit;
using PrilaNex.AppModel;
using Xunit;

namespace PrilaNex.Tests.Runner
{
    // A run's mail as the runner sends it (ActivityRunner's SendEmailsForConfigAsync): the SMTP settings of
    // its exe config, here the shipped pickup folder, and an EmailSender for the run's config name.
    public class MailTests
    {
        [Fact]
        public void MailIsWrittenToThePickupFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "RunnerMail-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            var pickup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "emails");
            var before = Directory.Exists(pickup) ? Directory.GetFiles(pickup, "*.eml") : new string[0];
            try
            {
                var configFile = Path.Combine(dir, "ActivityRunner.exe.config");
                File.WriteAllText(configFile, @"<configuration><system.net><mailSettings>
  <smtp deliveryMethod=""SpecifiedPickupDirectory""><specifiedPickupDirectory pickupDirectoryLocation=""{devDirectory}"" /></smtp>
</mailSettings></system.net></configuration>");
                var configuration = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configFile }, ConfigurationUserLevel.None);
                var sendEmailConfig = new SendEmailConfig(Path.Combine(dir, "smtp.config"), ConfigHelpers.ReadTrustedHosts(dir), configuration);

                var message = new MimeMessage { Subject = "Run 7 finished" };
                message.ReplyTo.Add(MailboxAddress.Parse("runner@example.com"));
                message.To.Add(MailboxAddress.Parse("bob@example.com"));
                message.Body = new TextPart("plain") { Text = "Sales loaded." };
                var sender = new EmailSender("", sendEmailConfig, sendEmailConfig.GetSmtpConfig("", null));
                var result = sender.TrySendEmailAsync(() => Task.FromResult(message)).Result;
                sender.CloseAsync().Wait();

                Assert.True(result.Status);
                Assert.Equal(pickup, sender.PickupDir);
                var written = Directory.GetFiles(pickup, "*.eml").Except(before).Single();
                var read = MimeMessage.Load(written);
                Assert.Equal("Run 7 finished", read.Subject);
                Assert.Equal("bob@example.com", read.To.Mailboxes.Single().Address);
                File.Delete(written);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
