/*
 * Runs the whole utility against TestOrganization instances and checks its console output, its log
 * file, its exit code and the queue records it leaves. Each organization is seeded with settings,
 * emails and notes before Start. RunUtility is then given the pairs from SignIn and a closing
 * pair, and queue records are read back by the id of their email or note. The first test runs the
 * utility twice on one organization, so the second run must add nothing. The second test walks
 * through sign-ins that lead nowhere, a create that faults and attachments that cannot be read.
 */
namespace PowerAttachmentUtility.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Microsoft.Xrm.Sdk;
    using Xunit;
    using static TestOrganization;

    public class ProgramTests
    {
        /// <summary>
        /// Makes a fresh folder under the temp path for each run. The first test reads
        /// PowerAttachmentLog.txt from it, and nothing deletes it.
        /// </summary>
        private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        [Fact]
        public void Signs_in_after_a_wrong_password_then_queues_each_waiting_email_and_note_once()
        {
            using (var org = new TestOrganization())
            {
                org.Setting("Attachment_types", "pdf,png,docx");
                // Both exclusion settings count: the output joins them as lead,competitor.
                org.Setting("excluded_entities", "lead");
                org.Setting("excluded_entities2", "competitor");
                // Contract has four attachments, of sizes 300, 100, 40 and 20, so it is queued
                // with a maximum of 300 and a total of 460. The names scan. and null give empty
                // extensions, which the pattern [pdf,]+ allows.
                var waiting = org.Email("Contract", 3, "account", ("contract.pdf", 300), ("annex.pdf", 100), ("scan.", 40), (null, 20));
                var unsupported = org.Email("Build", 4, "contact", ("build.exe", 700), ("readme.doc", 5));
                var unfiled = org.Email("Unfiled", 3, null, ("unfiled.pdf", 70));
                var excluded = org.Email("Brochure", 2, "competitor", ("brochure.pdf", 50));
                // The draft, the only email with 1 as its second argument, is the one email not
                // queued. The four named emails plus the 50 invoices make the 54 counted below.
                org.Email("Draft", 1, "account", ("draft.pdf", 10));
                for (var i = 0; i < 50; i++)
                    org.Email("Invoice " + i, 6, "account", ("invoice.pdf", 10));
                // Four notes are queued; the Call note, with no file, is the one left out.
                var note = org.Note("Signed", "account", "signed.pdf", 900);
                var noteUnsupported = org.Note("Letter", "contact", "letter.doc", 800);
                var noteExcluded = org.Note("Minutes", "lead", "minutes.pdf", 20);
                org.Note("Call", "contact", null, 0);
                var orphan = org.Note("Orphan", null, "orphan.pdf", 10);
                org.Start();
                var folder = NewFolder();

                // The wrong password comes first, so the utility must ask again and sign in with
                // the right one.
                var run = RunUtility(folder, SignIn(org.Url, User, "wrong").Concat(SignIn(org.Url, User, Password))
                    .Append(("End of processing emails and notes", "")).ToArray());

                Assert.Equal(0, run.ExitCode);
                Assert.Contains("Supported Extensions => pdf,png,docx", run.Output);
                Assert.Contains("Excluded Entities => lead,competitor", run.Output);
                Assert.Matches(@"Contract \(account\) -> 4\([pdf,]+\) -> Waiting Process", run.Output);
                Assert.Matches(@"Build \(contact\) -> 2\((exe,doc|doc,exe)\) -> Unsupported Extension\(s\)", run.Output);
                Assert.Contains("Brochure (competitor) -> 1(pdf) -> Excluded Entity", run.Output);
                Assert.Contains("Letter (contact) -> letter.doc (800) -> Unsupported Extension(s)", run.Output);
                Assert.Contains("Email - Number of email records to be saved : 50", run.Output);
                Assert.Contains("Email - Inserting Email Completed, Total Processed Email : 54", run.Output);
                Assert.Contains("Supported Extensions => pdf,png,docx", File.ReadAllText(Path.Combine(folder, "PowerAttachmentLog.txt")));

                Assert.Equal(54, org.Records(EmailQueue).Count);
                Assert.Equal(4, org.Records(NoteQueue).Count);
                AssertQueued(org.QueueRecord(EmailQueue, waiting), 253040000, "", "account");
                Assert.Equal(300, org.QueueRecord(EmailQueue, waiting)["popat_maxfilesize"]);
                Assert.Equal(460, org.QueueRecord(EmailQueue, waiting)["popat_totalfilesize"]);
                AssertQueued(org.QueueRecord(EmailQueue, unsupported), 253040001, "Extension(s) are not supported", "contact");
                AssertQueued(org.QueueRecord(EmailQueue, excluded), 253040006, "[competitor] was excluded in the Settings", "competitor");
                // An email without a regarding record is still queued as waiting, with a null
                // parent name, and so is the orphan note.
                AssertQueued(org.QueueRecord(EmailQueue, unfiled), 253040000, "", null);
                AssertQueued(org.QueueRecord(NoteQueue, note), 253040000, "", "account");
                AssertQueued(org.QueueRecord(NoteQueue, orphan), 253040000, "", null);
                Assert.Equal(900, org.QueueRecord(NoteQueue, note)["popat_filesize"]);
                AssertQueued(org.QueueRecord(NoteQueue, noteUnsupported), 253040001, "Extension is not supported", "contact");
                AssertQueued(org.QueueRecord(NoteQueue, noteExcluded), 253040006, "[lead] was excluded in the Settings", "lead");

                // A second run on the same organization and folder finds nothing left to queue, so
                // the counts stay at 54 and 4.
                var second = RunUtility(folder, SignIn(org.Url, User, Password).Append(("End of processing emails and notes", "")).ToArray());

                Assert.Contains("Email - No email to process", second.Output);
                Assert.Contains("Note - No notes to Process.", second.Output);
                Assert.Equal(54, org.Records(EmailQueue).Count);
                Assert.Equal(4, org.Records(NoteQueue).Count);
            }
        }

        private static void AssertQueued(Entity queued, int status, string message, string parent)
        {
            Assert.Equal(status, queued.GetAttributeValue<OptionSetValue>("popat_statusreason").Value);
            Assert.Equal(message, queued["popat_errormessage"]);
            Assert.Equal(parent, queued["popat_parentlogicalname"]);
        }

        [Fact]
        public void Asks_again_without_the_solution_or_a_valid_url_reports_faulted_creates_and_exits_when_attachments_cannot_be_read()
        {
            // plain, started with popat_powerattachment passed in, is expected to give the message
            // that Power Attachment does not exist. After that the utility asks to sign in again,
            // and "not a url" must be refused in turn.
            using (var plain = new TestOrganization().Start("popat_powerattachment"))
            using (var org = new TestOrganization())
            using (var unreadable = new TestOrganization())
            {
                org.Setting("Attachment_types", "pdf");
                org.Email("Contract", 3, "account", ("contract.pdf", 300));
                // With the queue entity's name passed to Start, the create of each queue record
                // faults. The run therefore reports the fault and leaves no queue record.
                org.Start(EmailQueue);
                unreadable.Email("Contract", 3, "account", ("contract.pdf", 300));
                unreadable.Start("activitymimeattachment");

                var run = RunUtility(NewFolder(), SignIn(plain.Url, User, Password)
                    .Append(("Power Attachment Doesn't exist on Organization..", ""))
                    .Concat(SignIn("not a url", User, Password))
                    .Concat(SignIn(org.Url, User, Password))
                    .Append(("End of processing emails and notes", "")).ToArray());

                Assert.Contains("Faulted: popat_powerattachmentprocessqueueemail - ID : ", run.Output);
                Assert.Contains("Email - Record with error.", run.Output);
                Assert.Empty(org.Records(EmailQueue));

                // Unreadable attachments end the run with exit code 1 and nothing queued.
                var failed = RunUtility(NewFolder(), SignIn(unreadable.Url, User, Password).Append(("Error: ", "")).ToArray());

                Assert.Equal(1, failed.ExitCode);
                Assert.Empty(unreadable.Records(EmailQueue));
            }
        }
    }
}
