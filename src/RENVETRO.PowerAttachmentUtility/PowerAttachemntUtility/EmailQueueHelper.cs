/*
 * Sorts an email's attachments into outcomes and records them on email queue records. Queue
 * records live in the popat_powerattachmentprocessqueueemail table, and the rules come from
 * popat_powerattachmentconfiguration rows (supported extensions, two excluded-entity lists).
 * GetAttachmentsDetailforEmail queries the email's activitymimeattachment rows. It builds
 * ActivityAttachment objects with derived extensions and stores the min, max and total sizes in
 * thread-static fields. The other methods then set a status reason: Alexander handles zero
 * attachments, Seleucus handles all-unsupported extensions, and Chanakya or ChanakyaReceived mark
 * the email as waiting, falling back to a RETRY record. Chanakya reads those thread-static sizes,
 * so it must run after GetAttachmentsDetailforEmail on the same thread. The create and update
 * helpers trap their own exceptions and report failure as an empty id or false.
 */
namespace TelriNia.Xrm.PowerPack.PowerAttachment.ProcessEmailQueue
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using System.IO;
    using Microsoft.Xrm.Sdk.Messages;

    /// <summary>
    /// Stateless except for the per-thread size fields, so every member is static and called
    /// without an instance.
    /// </summary>
    public class EmailQueueHelper
    {
        #region Private Members

        /// <summary>
        /// Attribute names shared by the configuration table and the queue table. The queue
        /// record's popat_name holds the email id, and each configuration row's popat_name holds
        /// the setting key.
        /// </summary>
        private const string CONFIG_NAME = "popat_name";
        private const string CONFIG_VALUE = "popat_value";
        private const string CONFIG_ID = "popat_powerattachmentconfigurationid";
        private const string CONFIG_ENTITY = "popat_powerattachmentconfiguration";

        /// <summary>
        /// Being static readonly and true, it lets every DEBUGER-guarded trace line run.
        /// </summary>
        private static readonly bool DEBUGER = true;
        private const string QUEUE_ENTITY_LOGICAL = "popat_powerattachmentprocessqueueemail";

        /// <summary>
        /// Option values written to popat_statusreason on queue records; they are public so callers
        /// can compare against them.
        /// </summary>
        public const int WAITING_PROCESS = 253040000;
        public const int PROCESSED_NO_ATTACHMENT = 253040001;
        public const int RETRY = 253040005;
        public const int PROCESSED_EXCLUDED = 253040006;

        /// <summary>
        /// ThreadStatic gives each thread its own copy, so sizes set by
        /// GetAttachmentsDetailforEmail are only visible to later calls on that same thread.
        /// </summary>
        [ThreadStatic] private static int EmailMinFileSize  = 0;
        [ThreadStatic] private static int EmailMaxFileSize = 0;
        [ThreadStatic] private static int EmailTotalFileSize = 0;
        #endregion
        /// <summary>
        /// Clears the per-thread sizes. If it is skipped, a thread that runs a later email can read
        /// an earlier email's sizes whenever the attachment query throws before the fields are
        /// reassigned.
        /// </summary>
        public static void ResetEmailFileSizes()
        {
            EmailMinFileSize = 0;
            EmailMaxFileSize = 0;
            EmailTotalFileSize = 0;
        }

        /// <summary>
        /// Acts only when the attachment count is zero; any other count returns an empty string
        /// without touching the queue. With IsUpdate, TheEntity is taken to be the queue record
        /// itself and is updated in place. Otherwise a new queue record is created for TheEntity as
        /// the email.
        /// </summary>
        public static string Alexander(IOrganizationService service, ITracingService tracer, Entity TheEntity, int EmailAttachmentCount, bool IsUpdate = false)
        {
            // Have logic to understand if status to be updated
            string newEmailQueueId = string.Empty;

            if (EmailAttachmentCount == 0)
            {
                var TheMessage = "No attachment present for given Email";

                if (IsUpdate)
                {
                    // On a failed update the id is blanked, so callers can treat an empty result
                    // as "not handled" in both branches.
                    if (UpdateProcessQueue(service, tracer, TheEntity.Id, PROCESSED_NO_ATTACHMENT, TheMessage))
                    {
                        newEmailQueueId = TheEntity.Id.ToString();
                    }
                    else
                    {
                        newEmailQueueId = string.Empty;
                    }
                }
                else
                {
                    // Sizes are passed as 0 because there is nothing to measure.
                    newEmailQueueId = EmailQueueHelper.AddEmailToQueue(TheEntity, service, tracer, TheMessage, 0, 0, PROCESSED_NO_ATTACHMENT);
                }
            }
            return newEmailQueueId;
        }

        /// <summary>
        /// Counts attachments whose extension is missing from the comma-separated supported list.
        /// When every attachment is unsupported, the email is marked PROCESSED_NO_ATTACHMENT, by
        /// update or by create as in Alexander. A non-empty id means the email was settled here; an
        /// empty id means at least one attachment is usable or the marking failed.
        /// </summary>
        public static string Seleucus(IOrganizationService service, ITracingService tracer, Entity TheEntity, List<ActivityAttachment> EmailAttachments, bool IsUpdate = false)
        {
            // Have logic to understand if status to be updated
            string newEmailQueueId = string.Empty;
            int AttachmentsWithUnsupportedExt = 0;
            foreach (ActivityAttachment file_attachment in EmailAttachments)
            {
                string ActualExtension = file_attachment.Extension;
                // The configuration is queried again for each attachment, so one email costs one
                // RetrieveMultiple per attachment.
                string supportedExtensions = EmailQueueHelper.GetSupportedExtensions(service);

                // When the setting is missing or blank, nothing is counted as unsupported. With
                // one or more attachments the equality below then fails, and the email passes
                // through unmarked.
                if (!string.IsNullOrWhiteSpace(supportedExtensions))
                {
                    // Entries are trimmed and compared case-insensitively against the dot-less
                    // extension. For example, with setting "pdf, docx" and file "Report.PDF", the
                    // extension is "PDF", it matches " pdf" after trimming, and the trace ends "
                    // (Yes)".
                    bool extensionFound = supportedExtensions.Split(',').Any(ext => ext.Trim().Equals(ActualExtension, StringComparison.OrdinalIgnoreCase));
                    var validation = " (Yes)";

                    // An empty extension never counts as supported, even if the setting contains
                    // an empty entry such as a trailing comma.
                    if (string.IsNullOrEmpty(ActualExtension))
                        extensionFound = false;

                    if (!extensionFound)
                    {
                        AttachmentsWithUnsupportedExt = AttachmentsWithUnsupportedExt + 1;
                        validation = " (No)";
                    }
                    if (DEBUGER)
                    {
                        tracer.Trace(supportedExtensions + " <-> " + ActualExtension + validation);
                    }
                }
            }
            // For example, 3 attachments with 3 unsupported are marked, while 3 with 2 unsupported
            // are not. An empty list also satisfies 0 == 0 and is marked.
            if (AttachmentsWithUnsupportedExt == EmailAttachments.Count)
            {
                // Set it as no attachment - processed
                var TheMessage = "All attachments have unsupported extension";
                if (IsUpdate)
                {
                    if (UpdateProcessQueue(service, tracer, TheEntity.Id, PROCESSED_NO_ATTACHMENT, TheMessage))
                    {
                        newEmailQueueId = TheEntity.Id.ToString();
                    }
                    else
                    {
                        newEmailQueueId = string.Empty;
                    }
                }
                else
                {
                    newEmailQueueId = EmailQueueHelper.AddEmailToQueue(TheEntity, service, tracer, TheMessage, 0, 0, PROCESSED_NO_ATTACHMENT);
                }
                if (DEBUGER) { tracer.Trace(" [PROCESSED_NO_ATTACHMENT] - [" + newEmailQueueId + "] - " + TheMessage); }
            }

            if (string.IsNullOrEmpty(newEmailQueueId))
                tracer.Trace(string.Format("Not Supported: {0}, Total Attachments: {1}", AttachmentsWithUnsupportedExt, EmailAttachments.Count));

            return newEmailQueueId;
        }

        /// <summary>
        /// Uses the max and total sizes left in the thread-static fields by
        /// GetAttachmentsDetailforEmail, not values passed in. When the max is 0 (no attachments,
        /// or all reported size 0), it does nothing and returns empty.
        /// </summary>
        public static string Chanakya(IOrganizationService service, ITracingService tracer, Entity TheEntity, string ParentLogicalName)
        {
            tracer.Trace(string.Format("Max: {0}, Total: {1}", EmailMaxFileSize, EmailTotalFileSize));

            string newEmailQueueId = string.Empty;

            if (EmailMaxFileSize > 0)
            {
                // Updates the existing queue record TheEntity to WAITING_PROCESS, recording the
                // sizes and the parent table's logical name, and clears the error message.
                if (EmailQueueHelper.UpdateProcessQueueNew(service, tracer, TheEntity.Id, EmailMaxFileSize, EmailTotalFileSize, WAITING_PROCESS, ParentLogicalName, string.Empty))
                {
                    newEmailQueueId = TheEntity.Id.ToString();
                }
                else
                {
                    newEmailQueueId = string.Empty;
                }

                if (!string.IsNullOrEmpty(newEmailQueueId))
                {
                    if (DEBUGER) { tracer.Trace("[WAITING_PROCESS] - [" + newEmailQueueId + "]"); }

                }
                else
                {
                    // The email is onstate active and is not added for values getting added to new queue
                    // So change the Status reason as well         

                    EmailQueueHelper.AddEmailToQueue(TheEntity, service, tracer, string.Empty, EmailMaxFileSize, EmailTotalFileSize, RETRY);

                    if (DEBUGER) { tracer.Trace("[RETRY] - [" + newEmailQueueId + "] - Status changed from New -> Retry"); }

                }
            }

            return newEmailQueueId;
        }

        /// <summary>
        /// Same outcome as Chanakya, but it always creates a new queue record and takes the sizes
        /// as arguments instead of reading the thread-static fields.
        /// </summary>
        public static string ChanakyaReceived(IOrganizationService service, ITracingService tracer, Entity TheEntity, int MaxFileSize, int TotalFileSize)
        {
            tracer.Trace(string.Format("Max: {0}, Total: {1}", MaxFileSize, TotalFileSize));
            string newEmailQueueId = EmailQueueHelper.AddEmailToQueue(TheEntity, service, tracer, string.Empty, MaxFileSize, TotalFileSize, WAITING_PROCESS);
            if (!string.IsNullOrEmpty(newEmailQueueId))
            {
                if (DEBUGER) { tracer.Trace("[WAITING_PROCESS] - [" + newEmailQueueId + "]"); }
            }
            else
            {
                // A second create attempt with status RETRY; its id is discarded, so the caller
                // still receives an empty string.
                EmailQueueHelper.AddEmailToQueue(TheEntity, service, tracer, string.Empty, MaxFileSize, TotalFileSize, RETRY);

                if (DEBUGER)
                {
                    tracer.Trace("[RETRY] - [" + newEmailQueueId + "] - Status changed from New -> Retry");
                }
            }

            return newEmailQueueId;
        }

        /// <summary>
        /// Builds and creates one queue record for the email. It returns the new id as a string, or
        /// empty when Create throws or returns an empty Guid. When no status is given, the default
        /// option value in the signature is used.
        /// </summary>
        public static string AddEmailToQueue(Entity email, IOrganizationService service, ITracingService tracer, string Message, int MaxFileSize, int TotalFileSize, int Status = 253040004)
        {
            string NEW_ID = string.Empty;

            try
            {
                //create a new entity
                Entity queueEntity = new Entity(QUEUE_ENTITY_LOGICAL);
                // The email's id is stored in the record's name column, which links the queue
                // record back to the email.
                queueEntity[CONFIG_NAME] = email.Id.ToString();

                queueEntity["popat_statusreason"] = new OptionSetValue(Status);
                queueEntity["popat_maxfilesize"] = MaxFileSize;
                queueEntity["popat_totalfilesize"] = TotalFileSize;
                // An email with no regarding record falls back to a new EntityReference, so the
                // parent columns are filled from its default Id and LogicalName instead of
                // throwing.
                EntityReference regardingObject = email.GetAttributeValue<EntityReference>("regardingobjectid") ?? new EntityReference();
                queueEntity["popat_parentid"] = regardingObject.Id.ToString();
                queueEntity["popat_parentlogicalname"] = regardingObject.LogicalName;
                queueEntity["popat_errormessage"] = Message;

                Guid firstResult = service.Create(queueEntity);
                if (firstResult != Guid.Empty)
                {
                    NEW_ID = firstResult.ToString();
                }
            }
            catch (Exception ex)
            {
                // The full exception, including the stack trace, goes to the trace log, and the
                // caller sees only an empty id.
                tracer.Trace("AddEmailToQueue Error: " + ex.ToString());
                NEW_ID = string.Empty;
            }

            return NEW_ID;
        }

        /// <summary>
        /// Get Supported extensions for attachment from this plugin
        /// </summary>
        public static string GetSupportedExtensions(IOrganizationService service)
        {
            // Returns the first matching row's popat_value as text, or an empty string when no row
            // or value exists. It returns null when the query throws; Seleucus treats null and
            // empty alike.
            string name = "Attachment_types";
            string Ext = "";
            try
            {
                string fetchXML = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false'>
                            <entity name='" + CONFIG_ENTITY + @"'>
                            <attribute name='" + CONFIG_ID + @"' />
                            <attribute name='" + CONFIG_NAME + @"' />
                            <attribute name='" + CONFIG_VALUE + @"' />
                            <order attribute='" + CONFIG_NAME + @"' descending='false' />
                            <filter type='and'>
                                <condition attribute='" + CONFIG_NAME + @"' operator='eq' value='" + name + @"' />
                            </filter>
                            </entity>
                        </fetch>";
                EntityCollection results = service.RetrieveMultiple(new FetchExpression(fetchXML));
                // Only the first row in ascending name order is read; with the equality filter,
                // all returned rows share the same name.
                if (results != null && results.Entities.Count > 0 && results.Entities[0].Attributes.Contains("popat_value"))
                {
                    Ext = results.Entities[0].Attributes["popat_value"].ToString();
                }
            }
            catch (Exception)
            {
                Ext = null;
            }

            return Ext;
        }

        /// <summary>
        /// Reads the "excluded_entities" setting and splits its value on commas into a list.
        /// Returns an empty list when the row or value is absent; query errors propagate to the
        /// caller.
        /// </summary>
        public static List<string> GetExcludeEntityList(IOrganizationService service)
        {
            List<string> lstExcludedEntities = new List<string>();
            try
            {
                string excludedValue = string.Empty;
                string excludeEntityConfigurationName = "excluded_entities";
                string fetchXML = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' lock='false' >
                                    <entity name='" + CONFIG_ENTITY + @"'>
                                    <attribute name='" + CONFIG_ID + @"' />
                                    <attribute name='" + CONFIG_VALUE + @"' />  
                                    <order attribute='popat_name' descending='false' />
                                    <filter type='and'>
                                        <condition attribute='popat_name' operator='eq' value='" + excludeEntityConfigurationName + @"' />
                                    </filter>
                                    </entity>
                                </fetch> ";

                EntityCollection results = service.RetrieveMultiple(new FetchExpression(fetchXML));
                if (results != null && results.Entities != null && results.Entities.Count > 0)
                {


                    // Each row overwrites excludedValue, so when several rows share the name, the
                    // last one returned wins.
                    foreach (var item in results.Entities)
                    {
                        excludedValue = item.Attributes.Contains("popat_value") ? item.Attributes["popat_value"].ToString() : "";
                    }

                    if (!string.IsNullOrWhiteSpace(excludedValue))
                    {
                        // Items are not trimmed. For example, "account, contact" gives "account"
                        // and " contact", and empty entries are kept.
                        string[] arrExcludeValues = excludedValue.Split(new char[] { ',' });
                        lstExcludedEntities.AddRange(arrExcludeValues);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return lstExcludedEntities;
        }

        /// <summary>
        /// Same logic as GetExcludeEntityList, reading the separate "excluded_entities2" setting.
        /// </summary>
        public static List<string> GetExcludeEntityListSecond(IOrganizationService service)
        {
            List<string> lstExcludedEntities = new List<string>();
            try
            {
                string excludedValue = string.Empty;
                string excludeEntityConfigurationName = "excluded_entities2";

                string fetchXML = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' lock='false' >
                                    <entity name='" + CONFIG_ENTITY + @"'>
                                    <attribute name='" + CONFIG_ID + @"' />
                                    <attribute name='" + CONFIG_VALUE + @"' />  
                                    <order attribute='popat_name' descending='false' />
                                    <filter type='and'>
                                        <condition attribute='popat_name' operator='eq' value='" + excludeEntityConfigurationName + @"' />
                                    </filter>
                                    </entity>
                                </fetch> ";

                EntityCollection results = service.RetrieveMultiple(new FetchExpression(fetchXML));
                if (results != null && results.Entities != null && results.Entities.Count > 0)
                {
                    foreach (var item in results.Entities)
                    {
                        excludedValue = item.Attributes.Contains("popat_value") ? item.Attributes["popat_value"].ToString() : "";
                    }

                    if (!string.IsNullOrWhiteSpace(excludedValue))
                    {
                        string[] arrExcludeValues = excludedValue.Split(new char[] { ',' });
                        lstExcludedEntities.AddRange(arrExcludeValues);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return lstExcludedEntities;
        }


        /// <summary>
        /// Sets only the status reason and error message on an existing queue record, leaving other
        /// columns untouched. Returns false after tracing the exception message if the update
        /// throws.
        /// </summary>
        public static bool UpdateProcessQueue(IOrganizationService service, ITracingService tracer, Guid RecordId, int StatusReason, string Error)
        {
            bool success = false;
            try
            {
                Entity queueEntity = new Entity(QUEUE_ENTITY_LOGICAL);
                // Setting Id on a fresh Entity makes Update target that record and send only the
                // attributes assigned below.
                queueEntity.Id = RecordId;

                queueEntity["popat_statusreason"] = new OptionSetValue(StatusReason);
                queueEntity["popat_errormessage"] = Error;

                service.Update(queueEntity);
                success = true;
            }
            catch (System.Exception ex)
            {
                tracer.Trace("UpdateProcessQueue(): " + ex.Message);
            }

            return success;
        }

        /// <summary>
        /// Like UpdateProcessQueue, but it also writes the sizes and the parent logical name. It
        /// does not write popat_parentid.
        /// </summary>
        public static bool UpdateProcessQueueNew(IOrganizationService service, ITracingService tracer, Guid RecordId, int MaxSize, int TotalSize, int StatusReason, string ParentLogicalName, string Error)
        {
            bool success = false;
            try
            {
                Entity queueEntity = new Entity(QUEUE_ENTITY_LOGICAL);
                queueEntity.Id = RecordId;

                queueEntity["popat_statusreason"] = new OptionSetValue(StatusReason);
                queueEntity["popat_errormessage"] = Error;
                queueEntity["popat_maxfilesize"] = MaxSize;
                queueEntity["popat_totalfilesize"] = TotalSize;
                queueEntity["popat_parentlogicalname"] = ParentLogicalName;

                service.Update(queueEntity);
                success = true;
            }
            catch (System.Exception ex)
            {
                tracer.Trace("UpdateProcessQueueNew(): " + ex.Message);
            }

            return success;
        }

        /// <summary>
        /// Returns (max size, total size, attachments) for the email whose id is given, and also
        /// stores min, max and total in the thread-static fields for Chanakya. Query failures are
        /// rethrown; in that case the fields are not reassigned and keep their previous values.
        /// </summary>
        public static Tuple<int, int, List<ActivityAttachment>> GetAttachmentsDetailforEmail(IOrganizationService service, ITracingService tracer, string EmailID)
        {
            List<ActivityAttachment> EmailAttachments = new List<ActivityAttachment>();

            int minFileSize  =  0;
            int maxFileSize = 0;
            int totalFileSize = 0;

            try
            {
                
                // The id is XML-escaped before being placed into the FetchXML condition, and
                // no-lock reads without taking locks.
                string fetchXML = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' no-lock='true' >
                        <entity name='activitymimeattachment' >                                                                                               
                        <attribute name='filename' />
                        <attribute name='filesize' />                                                                                                
                        <attribute name='objectid' />
                        <filter type='and'>
                            <condition attribute='objectid' operator='eq' value='" + System.Security.SecurityElement.Escape(EmailID) + @"' />
                        </filter>
                        </entity>
                    </fetch>";

                RetrieveMultipleRequest fetchAttachmentRequest = new RetrieveMultipleRequest
                {
                    Query = new FetchExpression(fetchXML)
                };

                // Goes through Execute with a RetrieveMultipleRequest rather than
                // RetrieveMultiple; the response's EntityCollection holds the matching attachment
                // rows.
                EntityCollection attachments_result = ((RetrieveMultipleResponse)service.Execute(fetchAttachmentRequest)).EntityCollection;

                if (attachments_result.Entities.Count == 0 && DEBUGER)
                    tracer.Trace("No email attachment found!");
                if (attachments_result != null && attachments_result.Entities.Count > 0)
                {
                    EmailAttachments.Clear();
                    int counter = 0;
                    foreach (Entity EachAttEntity in attachments_result.Entities)
                    {
                        ActivityAttachment act = new ActivityAttachment();

                        act.ActivityAttachmentId = EachAttEntity.Id;
                        act.ObjectId = EachAttEntity.GetAttributeValue<EntityReference>("objectid");
                        act.FileName = EachAttEntity.GetAttributeValue<string>("filename") ?? string.Empty;
                        // A missing filesize yields 0, which affects the size figures below.
                        act.FileSize = EachAttEntity.GetAttributeValue<int>("filesize");
                        EmailAttachments.Add(act);

                        string fileExtension = string.Empty;

                        // The extension is stored without its dot. "a.b" gives "b" and
                        // "report.final.pdf" gives "pdf", while a name with no dot, or a name two
                        // characters or shorter, gives an empty extension.
                        if (act.FileName.Contains(".") && act.FileName.Length > 2)
                        {
                            fileExtension = Path.GetExtension(act.FileName);
                            act.Extension = fileExtension.TrimStart('.');

                        }
                        else if (!act.FileName.Contains("."))
                        {
                            act.Extension = string.Empty;
                        }
                        else
                        {
                            act.Extension = string.Empty;
                        }
                        // Get min and max and total size.
                        var fileSize = act.FileSize;
                        // The first attachment seeds all three figures, and later ones update
                        // them. For example, sizes 300, 100 and 500 give min 100, max 500 and
                        // total 900.
                        if (counter == 0)
                        {
                            minFileSize = fileSize;
                            maxFileSize = fileSize;
                            totalFileSize = fileSize;
                        }
                        else
                        {
                            // find min
                            if (fileSize < minFileSize)
                                minFileSize = fileSize;

                            // find max
                            if (fileSize > maxFileSize)
                                maxFileSize = fileSize;

                            // find total size...
                            totalFileSize = totalFileSize + fileSize;
                        }
                        counter++;
                    }
                    // The rows have already been copied into EmailAttachments, so the fetched
                    // collection is emptied.
                    attachments_result.Entities.Clear();
                }
            }
            catch (Exception)
            {
                throw;
            }
            EmailMinFileSize = minFileSize;
            EmailMaxFileSize = maxFileSize;
            EmailTotalFileSize = totalFileSize;

            if(DEBUGER) { 
                tracer.Trace(EmailMinFileSize + " - "+ EmailMaxFileSize + " - " + EmailTotalFileSize);
            }
            // The minimum size is not returned; it is only kept in EmailMinFileSize and traced.
            return new Tuple<int, int, List<ActivityAttachment>>(maxFileSize, totalFileSize, EmailAttachments);
        }

    }

    /// <summary>
    /// Holds one attachment's metadata as read by GetAttachmentsDetailforEmail, including the
    /// extension without its dot, used by Seleucus for the supported-extension check.
    /// </summary>
    public class ActivityAttachment
    {
        public ActivityAttachment()
        {
            // Gives ObjectId a non-null starting value; GetAttachmentsDetailforEmail replaces it
            // with the fetched objectid.
            ObjectId = new EntityReference();
        }

        public Guid ActivityAttachmentId { get; set; }
        public string FileName { get; set; }
        public string Extension { get; set; }
        public Int32 FileSize { get; set; }
        public EntityReference ObjectId { get; set; }
    }

}
