/*
 * Drives the static EmailQueueHelper calls against a TestOrganization built for each test. Each
 * test seeds queue records, settings or emails, starts the organization, and calls the helper with
 * org.Service() and a tracer. It then reads the queue records back to check status reason, error
 * message, file sizes and parent. Seeding always comes before Start, and a second organization
 * started with an entity name passed in stands where a call is expected to fail. Failures are
 * checked both as the helper's return value, empty or false, and as the error prefixes left in the
 * tracer's lines.
 */
namespace PowerAttachmentUtility.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Microsoft.Xrm.Sdk;
    using TelriNia.Xrm.PowerPack.PowerAttachment.ProcessEmailQueue;
    using Xunit;
    using static TestOrganization;

    /// <summary>The queue calls as the PowerAttachment plug-in makes them, with the organization's service and a tracer.</summary>
    public class EmailQueueHelperTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each tracer holds only that test's lines.
        /// The thread in the Chanakya test is given its own Tracer.
        /// </summary>
        private readonly Tracer tracer = new Tracer();

        /// <summary>
        /// The email exists only in memory and is never added to the organization; its regarding
        /// account gets a new id that no record has.
        /// </summary>
        private static Entity Email(Guid id) => new Entity("email", id) { ["regardingobjectid"] = new EntityReference("account", Guid.NewGuid()) };

        /// <summary>
        /// The status goes as an anonymous object with a Value member, the shape that
        /// OrganizationServer.Value reads back as an OptionSetValue.
        /// </summary>
        private static void AddQueueRecord(TestOrganization org, Guid id, int status) =>
            org.Add(EmailQueue, id, new Dictionary<string, object> { ["popat_statusreason"] = new { Value = status } });

        /// <summary>
        /// Finds a queue record by its own id, whereas the tests call QueueRecord with an email's
        /// id. Single throws unless exactly one record has that id.
        /// </summary>
        private static Entity Queued(TestOrganization org, Guid id) => org.Records(EmailQueue).Single(r => r.Id == id);

        /// <summary>
        /// Sizes are compared with the stored objects, so they match only when stored as int. An
        /// attribute that is missing makes the indexer throw instead of failing the comparison.
        /// </summary>
        private static void AssertQueue(Entity queued, int status, string message, int max, int total)
        {
            Assert.Equal(status, queued.GetAttributeValue<OptionSetValue>("popat_statusreason").Value);
            Assert.Equal(message, queued["popat_errormessage"]);
            Assert.Equal(max, queued["popat_maxfilesize"]);
            Assert.Equal(total, queued["popat_totalfilesize"]);
        }

        [Fact]
        public void ChanakyaReceived_queues_an_email_as_waiting_and_AddEmailToQueue_gives_nothing_when_the_create_fails()
        {
            // lacking is started with the queue entity's name passed to Start, and the test
            // expects the create against it to fail.
            using (var org = new TestOrganization().Start())
            using (var lacking = new TestOrganization().Start(EmailQueue))
            {
                var email = Email(Guid.NewGuid());

                // The 300 and 400 come back as the maximum and total file sizes of a waiting
                // record with an empty message. The result is the new record's id as text.
                var id = EmailQueueHelper.ChanakyaReceived(org.Service(), tracer, email, 300, 400);

                var queued = org.QueueRecord(EmailQueue, email.Id);
                Assert.Equal(id, queued.Id.ToString());
                AssertQueue(queued, EmailQueueHelper.WAITING_PROCESS, "", 300, 400);
                // The parent is kept as the regarding id in text, plus the regarding logical name.
                Assert.Equal(email.GetAttributeValue<EntityReference>("regardingobjectid").Id.ToString(), queued["popat_parentid"]);
                Assert.Equal("account", queued["popat_parentlogicalname"]);

                var unfiled = new Entity("email", Guid.NewGuid());
                // An email with no regardingobjectid is still queued, with the status passed in
                // (RETRY here).
                EmailQueueHelper.AddEmailToQueue(unfiled, org.Service(), tracer, "", 1, 1, EmailQueueHelper.RETRY);
                Assert.Equal(EmailQueueHelper.RETRY, org.QueueRecord(EmailQueue, unfiled.Id).GetAttributeValue<OptionSetValue>("popat_statusreason").Value);

                // The failed create gives an empty string rather than an exception. It also leaves
                // a line starting "AddEmailToQueue Error:" in the tracer.
                Assert.Equal("", EmailQueueHelper.AddEmailToQueue(email, lacking.Service(), tracer, "", 1, 1, EmailQueueHelper.RETRY));
                Assert.Contains(tracer.Lines, l => l.StartsWith("AddEmailToQueue Error:"));
            }
        }

        [Fact]
        public void Alexander_queues_or_updates_an_email_without_attachment_as_processed()
        {
            var existing = Guid.NewGuid();
            using (var org = new TestOrganization())
            {
                AddQueueRecord(org, existing, EmailQueueHelper.WAITING_PROCESS);
                org.Start();
                var email = Email(Guid.NewGuid());

                // With 1 as its last argument the call queues nothing and gives an empty string,
                // so only the seeded record remains.
                Assert.Equal("", EmailQueueHelper.Alexander(org.Service(), tracer, email, 1));
                Assert.Single(org.Records(EmailQueue));

                // With 0 it adds a record for the email, marked processed without attachment, with
                // zero sizes and the fixed message.
                var id = EmailQueueHelper.Alexander(org.Service(), tracer, email, 0);
                AssertQueue(org.QueueRecord(EmailQueue, email.Id), EmailQueueHelper.PROCESSED_NO_ATTACHMENT, "No attachment present for given Email", 0, 0);
                Assert.Equal(id, org.QueueRecord(EmailQueue, email.Id).Id.ToString());

                // The email here is given the seeded record's id. With true added, the call
                // changes that waiting record to processed and returns its id.
                Assert.Equal(existing.ToString(), EmailQueueHelper.Alexander(org.Service(), tracer, Email(existing), 0, true));
                Assert.Equal(EmailQueueHelper.PROCESSED_NO_ATTACHMENT, Queued(org, existing).GetAttributeValue<OptionSetValue>("popat_statusreason").Value);
                Assert.Equal("No attachment present for given Email", Queued(org, existing)["popat_errormessage"]);
            }
        }

        [Fact]
        public void Seleucus_queues_an_email_as_processed_only_when_no_attachment_extension_is_one_supported_in_any_case()
        {
            using (var org = new TestOrganization())
            {
                // Only pdf and docx are supported, so doc below is not, and PDF matches pdf
                // despite its case.
                org.Setting("Attachment_types", "pdf,docx");
                org.Start();
                ActivityAttachment File(string extension) => new ActivityAttachment { FileName = "file." + extension, Extension = extension };
                var mixed = Email(Guid.NewGuid());
                var unsupported = Email(Guid.NewGuid());

                // One supported attachment among unsupported ones is enough for the call to queue
                // nothing and give an empty string.
                Assert.Equal("", EmailQueueHelper.Seleucus(org.Service(), tracer, mixed, new List<ActivityAttachment> { File("exe"), File("PDF") }));
                var id = EmailQueueHelper.Seleucus(org.Service(), tracer, unsupported, new List<ActivityAttachment> { File("exe"), File("doc") });

                // Single proves that the mixed email added no record.
                Assert.Equal(id, Assert.Single(org.Records(EmailQueue)).Id.ToString());
                AssertQueue(org.QueueRecord(EmailQueue, unsupported.Id), EmailQueueHelper.PROCESSED_NO_ATTACHMENT, "All attachments have unsupported extension", 0, 0);
            }
        }

        [Fact]
        public void Chanakya_updates_the_queue_record_with_the_sizes_measured_on_its_thread_or_adds_a_retry_record()
        {
            var measured = Guid.NewGuid();
            using (var org = new TestOrganization())
            using (var unreadable = new TestOrganization().Start("activitymimeattachment"))
            {
                AddQueueRecord(org, measured, EmailQueueHelper.RETRY);
                // Sizes 300, 60, 30, 10 and 50 give a maximum of 300 and a total of 450. The names
                // annex, scan. and null give three empty extensions, beside pdf and png.
                var withFiles = org.Email("Contract", 3, "account", ("contract.pdf", 300), ("annex", 60), ("scan.", 30), (null, 10), ("logo.png", 50));
                var other = org.Email("Other", 3, "account", ("other.pdf", 999));
                org.Start();
                // unqueued shares the id of the Contract email, which has no queue record.
                var unqueued = Email(withFiles);

                var detail = EmailQueueHelper.GetAttachmentsDetailforEmail(org.Service(), tracer, withFiles.ToString());
                // The other thread measures an attachment of size 999, yet Chanakya below still
                // writes 300 and 450. A measurement made on one thread must not reach another.
                var concurrent = new Thread(() => EmailQueueHelper.GetAttachmentsDetailforEmail(org.Service(), new Tracer(), other.ToString()));
                concurrent.Start();
                concurrent.Join();

                Assert.Equal(300, detail.Item1);
                Assert.Equal(450, detail.Item2);
                Assert.Equal(new[] { "", "", "", "pdf", "png" }, detail.Item3.Select(a => a.Extension).OrderBy(e => e));
                // Against unreadable, started with activitymimeattachment passed in, reading the
                // attachments throws instead of giving an empty result.
                Assert.ThrowsAny<Exception>(() => EmailQueueHelper.GetAttachmentsDetailforEmail(unreadable.Service(), tracer, withFiles.ToString()));
                // The seeded RETRY record is found by the email's id and set back to waiting. It
                // is given the sizes measured above and the parent name passed in.
                Assert.Equal(measured.ToString(), EmailQueueHelper.Chanakya(org.Service(), tracer, Email(measured), "account"));
                AssertQueue(Queued(org, measured), EmailQueueHelper.WAITING_PROCESS, "", 300, 450);
                Assert.Equal("account", Queued(org, measured)["popat_parentlogicalname"]);

                // With no queue record for the email, the call gives an empty string and adds a
                // RETRY record carrying the same sizes.
                Assert.Equal("", EmailQueueHelper.Chanakya(org.Service(), tracer, unqueued, "account"));
                AssertQueue(org.QueueRecord(EmailQueue, withFiles), EmailQueueHelper.RETRY, "", 300, 450);

                // After the sizes are reset, the same call gives an empty string and adds nothing.
                // The count stays at the seeded record plus the retry one.
                EmailQueueHelper.ResetEmailFileSizes();
                Assert.Equal("", EmailQueueHelper.Chanakya(org.Service(), tracer, Email(measured), "account"));
                Assert.Equal(2, org.Records(EmailQueue).Count);
            }
        }

        [Fact]
        public void UpdateProcessQueue_changes_status_message_and_sizes_and_fails_for_a_missing_record()
        {
            var record = Guid.NewGuid();
            using (var org = new TestOrganization())
            {
                AddQueueRecord(org, record, EmailQueueHelper.WAITING_PROCESS);
                org.Start();

                // UpdateProcessQueue changes only status and message, and reports success as true.
                Assert.True(EmailQueueHelper.UpdateProcessQueue(org.Service(), tracer, record, EmailQueueHelper.PROCESSED_EXCLUDED, "excluded"));
                Assert.Equal(EmailQueueHelper.PROCESSED_EXCLUDED, Queued(org, record).GetAttributeValue<OptionSetValue>("popat_statusreason").Value);
                Assert.Equal("excluded", Queued(org, record)["popat_errormessage"]);

                // The numbers 7 and 9 land as maximum and total size, and contact lands as the
                // parent logical name.
                Assert.True(EmailQueueHelper.UpdateProcessQueueNew(org.Service(), tracer, record, 7, 9, EmailQueueHelper.RETRY, "contact", "again"));
                AssertQueue(Queued(org, record), EmailQueueHelper.RETRY, "again", 7, 9);
                Assert.Equal("contact", Queued(org, record)["popat_parentlogicalname"]);

                // An id with no record makes both calls return false rather than throw. Each also
                // leaves a line with its method's prefix in the tracer.
                Assert.False(EmailQueueHelper.UpdateProcessQueue(org.Service(), tracer, Guid.NewGuid(), EmailQueueHelper.RETRY, ""));
                Assert.False(EmailQueueHelper.UpdateProcessQueueNew(org.Service(), tracer, Guid.NewGuid(), 1, 1, EmailQueueHelper.RETRY, "", ""));
                Assert.Contains(tracer.Lines, l => l.StartsWith("UpdateProcessQueue(): "));
                Assert.Contains(tracer.Lines, l => l.StartsWith("UpdateProcessQueueNew(): "));
            }
        }
    }
}
