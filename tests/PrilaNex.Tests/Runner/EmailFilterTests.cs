using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using MailKit;
using MimeKit;
using PrilaNex.ActivityRunner;
using PrilaNex.AppModel;
using Xunit;

namespace PrilaNex.Tests.Runner
{
    // The IMAP connection's trigger filter (EmailChecker.IMAPConnection.Filter) on one message's headers.
    public class EmailFilterTests
    {
        static readonly MessageSummary Message = CreateMessage();

        static MessageSummary CreateMessage()
        {
            var message = new MessageSummary(0) { Envelope = new Envelope { Subject = "  Monthly Sales report " } };
            message.Envelope.From.Add(new MailboxAddress("Alice", "alice@corp.example"));
            message.Envelope.To.Add(new MailboxAddress("Bob", "bob@corp.example"));
            message.Envelope.Cc.Add(new MailboxAddress("Carol", "carol@partner.example"));
            return message;
        }

        static bool Matches(EmailFilterCondition condition)
        {
            var imap = typeof(EmailChecker).GetNestedType("IMAPConnection", BindingFlags.NonPublic);
            var filter = imap.GetMethod("Filter", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(IMessageSummary), typeof(EmailFilterCondition) }, null);
            return (bool)filter.Invoke(FormatterServices.GetUninitializedObject(imap), new object[] { Message, condition });
        }

        static EmailFilterCondition Leaf(EmailFilterField field, EmailFilterOperation op, string value)
            => new EmailFilterCondition { Criterion = new EmailFilterCriterion { Field = field, Operation = op, Value = value } };

        [Theory]
        [InlineData(EmailFilterField.From, EmailFilterOperation.Equals, "ALICE@corp.example", true)]
        [InlineData(EmailFilterField.To, EmailFilterOperation.StartsWith, "bob@", true)]
        [InlineData(EmailFilterField.Cc, EmailFilterOperation.EndsWith, "@PARTNER.example", true)]
        [InlineData(EmailFilterField.Subject, EmailFilterOperation.Equals, "monthly sales report", true)]
        [InlineData(EmailFilterField.Subject, EmailFilterOperation.Contains, "SALES", true)]
        [InlineData(EmailFilterField.Subject, EmailFilterOperation.MatchesRegex, "^Monthly .* report$", true)]
        [InlineData(EmailFilterField.Subject, EmailFilterOperation.StartsWith, "Weekly", false)]
        [InlineData(EmailFilterField.To, EmailFilterOperation.Equals, "carol@partner.example", false)]
        [InlineData(EmailFilterField.HasAttachments, EmailFilterOperation.Equals, "False", true)]
        public void EachOperationMatchesTheField(EmailFilterField field, EmailFilterOperation op, string value, bool expected)
        {
            Assert.Equal(expected, Matches(Leaf(field, op, value)));
        }

        [Theory]
        [InlineData(LogicalOperation.And, false)]
        [InlineData(LogicalOperation.Or, true)]
        [InlineData(LogicalOperation.Not, true)]
        [InlineData(LogicalOperation.Nor, false)]
        public void OperationsJoinAMatchAndAMiss(LogicalOperation op, bool expected)
        {
            var condition = new EmailFilterCondition
            {
                Operation = op,
                Conditions = new[] { Leaf(EmailFilterField.Subject, EmailFilterOperation.Contains, "sales"), Leaf(EmailFilterField.From, EmailFilterOperation.Equals, "mallory@evil.example") },
            };
            Assert.Equal(expected, Matches(condition));
        }
    
        // A trigger that cannot work is dropped (null) when the checker loads the activities.
        [Theory]
        [InlineData(@"{""ConnectionName"":""inbox"",""EmailInputName"":""Mail""}", true)]
        [InlineData(@"{""EmailInputName"":""Mail""}", false)]
        [InlineData(@"{""ConnectionName"":""inbox"",""EmailInputName"":""Attachment""}", false)]
        [InlineData(@"{""ConnectionName"":""inbox"",""EmailInputName"":""mail"",""Condition"":{""Conditions"":[{""Criterion"":{""Field"":""Subject"",""Operation"":""Contains"",""Value"":""x""}}]}}", false)]
        [InlineData(@"{""ConnectionName"":""inbox"",""EmailInputName"":""mail"",""Condition"":{""Criterion"":{""Field"":""Subject"",""Operation"":""MatchesRegex"",""Value"":""(""}}}", false)]
        [InlineData(@"{""ConnectionName"":""inbox"",""EmailInputName"":""mail"",""Condition"":{""Criterion"":{""Field"":""Subject"",""Operation"":""MatchesRegex"",""Value"":""^Sales""}}}", true)]
        public void InvalidTriggersAreDropped(string triggerInfo, bool kept)
        {
            var activity = new Activity { Id = 4, Name = "Report", EmailTriggerInfo = triggerInfo, Inputs = new List<ActivityInput> { new ActivityInput { Id = 9, Name = "Mail" } } };
            var triggerType = typeof(EmailChecker).GetNestedType("TriggerInfo", BindingFlags.NonPublic);
            var trigger = triggerType.GetMethod("Create").Invoke(null, new object[] { activity });
            Assert.Equal(kept, trigger != null);
            if (kept)
                Assert.Equal(9L, triggerType.GetProperty("EmailInputId").GetValue(trigger));
        }
    }
}
