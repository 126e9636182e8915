/*
 * Scans a CRM organization for emails that have attachments and for notes that carry a file, and
 * records each one that has no queue row yet as a new row in one of two queue entities. Main first
 * loops on console prompts until a connection succeeds and an entity named popat_powerattachment
 * exists, then loads the supported extension list and the excluded entity list into static fields
 * that the validation helpers read. ProcessWaitingEmails and then ProcessWaitingNotes page through
 * their fetch queries with GetRecords and AddPagingDetail. Each record gets a status from
 * CheckValidEntity and the file type checks, and the rows are written in batches by BulkCreate.
 * Every step is logged to a text file through Logging.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using System.IO;
using System.Xml;
using Microsoft.Xrm.Client;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Linq;
using TelriNia.Xrm.PowerPack.PowerAttachment.ProcessEmailQueue;

namespace TelriNia.PowerAttachmentUtility
{
    /// <summary>
    /// Static console program: all state lives in static fields, so the helpers depend on Main
    /// having filled SupportedExtensions and excludedEntityListPAT before any record is checked.
    /// </summary>
    public class Program
    {
        #region variables
        /// <summary>
        /// Page size used by GetRecords when the MaxEmailToReterieve setting is missing, blank, not
        /// a number, zero or negative, or above 5000.
        /// </summary>
        private const int PageSize = 50;
        /// <summary>
        /// Comma-separated extensions from EmailQueueHelper.GetSupportedExtensions. CheckFileType
        /// and CheckFileTypeForNote split it on commas, trim each entry and compare without regard
        /// to case, so "pdf, DOCX" matches both "PDF" and "docx".
        /// </summary>
        static string SupportedExtensions = string.Empty;
        /// <summary>
        /// Logical names of parent entities whose emails and notes are queued with the excluded
        /// status; filled once in Main from two helper queries.
        /// </summary>
        static List<string> excludedEntityListPAT = new List<string>();

        /// <summary>
        /// Connection inputs set by ReadAndTestUserCredentials and read again in Main to open the
        /// working connection; they hold the untrimmed console input and are trimmed at each use.
        /// </summary>
        private static string OrganizationUrl { get; set; }
        private static string UserName { get; set; }
        private static string Password { get; set; }

        #endregion

        /// <summary>
        /// Control runs in a fixed order: handler, banner, credential loop, then the configuration
        /// lookups, and only after those the email pass followed by the note pass.
        /// </summary>
        static void Main(string[] args)
        {
            // Registered first so that an exception escaping either processing pass, which both
            // rethrow, is logged and ends the process with exit code 1 instead of the default
            // crash.
            AppDomain.CurrentDomain.UnhandledException +=
                        new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            Banner();
            // ReadAndTestUserCredentials returns false on bad input, on a failed connection and
            // when the required entity is missing, so the loop keeps prompting until all three are
            // right.
            bool Result = false;
            do
            {
                Result = ReadAndTestUserCredentials();
            } while (!Result);

            // A new connection is built from the same trimmed values that passed the test, and the
            // using block disposes it once both passes finish.
            using (var svc = new OrganizationService(GetCrmConnectionString(OrganizationUrl.Trim(), UserName.Trim(), Password.Trim())))
            {
                //Getting Supported Extentions
                SupportedExtensions = EmailQueueHelper.GetSupportedExtensions(svc);
                Logging("Supported Extensions => " + SupportedExtensions, true);

                Console.WriteLine();
                //Geting Excluded Entity List
                if (excludedEntityListPAT.Count.Equals(0))
                {
                    // The first helper's list is replaced wholesale and the second list is
                    // appended to it; duplicates between them are harmless because
                    // CheckValidEntity only tests membership.
                    excludedEntityListPAT = EmailQueueHelper.GetExcludeEntityList(svc);
                    excludedEntityListPAT.AddRange(EmailQueueHelper.GetExcludeEntityListSecond(svc));
                }
                Logging("Excluded Entities => " + string.Join(",", excludedEntityListPAT), true);

                Console.WriteLine();

                //Process Email Queue
                var start = DateTime.Now;
                // Durations are taken from UTC values so a daylight saving change during a long
                // run does not skew the result; for example, 95 seconds prints as "1.58" minutes
                // with the "0.00" format.
                var startUTC = start.ToUniversalTime();

                ProcessWaitingEmails(svc);
                var end = DateTime.Now;
                var endUTC = end.ToUniversalTime();

                string totalMinutes = endUTC.Subtract(startUTC).TotalMinutes.ToString("0.00");

                Console.WriteLine("Processed Emails in " + totalMinutes + " minutes");

                //Process Notes Queue
                start = DateTime.Now;
                startUTC = start.ToUniversalTime();

                ProcessWaitingNotes(svc);

                end = DateTime.Now;
                endUTC = end.ToUniversalTime();
                totalMinutes = endUTC.Subtract(startUTC).TotalMinutes.ToString("0.00");

                Console.WriteLine("Processed Notes in " + totalMinutes + " minutes");
                Logging(" ======= End of processing emails and notes ======= ", true, true);
            }
            // Waits for Enter so the console window stays open and the results stay readable after
            // the run.
            Console.ReadLine();
        }

        #region Reterieve Data Methods
        /// <summary>
        /// Query the CRM
        /// </summary>
        /// <param name="fetchXml"></param>
        /// <param name="service"></param>
        /// <param name="pagingCookie"></param>
        /// <param name="pageNumber"></param>
        /// <param name="moreRecords"></param>
        /// <returns></returns>
        private static List<Entity> GetRecords(string fetchXml, IOrganizationService service, ref string pagingCookie, ref int pageNumber, ref bool moreRecords)
        {
            // Reads the page size from configuration on every call, so a change to the setting
            // only affects the next run.
            var MaxEmailConfig = string.Empty;
            var parseResult = -1;
            var currentPage = PageSize;
            bool EmailPageCheck = false;
            //Get Configuration file value

            List<Entity> list = new List<Entity>();

            // Setting values and their effect: "200" gives pages of 200, "0" or "-5" or "abc"
            // keeps 50, and "8000" keeps pages of 50 while setting EmailPageCheck.
            if (ConfigurationManager.AppSettings["MaxEmailToReterieve"] != null)
            {
                MaxEmailConfig = ConfigurationManager.AppSettings["MaxEmailToReterieve"];
            }

            if (!(string.IsNullOrWhiteSpace(MaxEmailConfig)))
            {
                if (int.TryParse(MaxEmailConfig, out parseResult))
                {
                    if (parseResult > 0)
                    {
                        // Values from 1 to 5000 become the fetch count directly; 5000 is the
                        // largest count accepted here as a page size.
                        if (parseResult <= 5000)
                        {
                            currentPage = parseResult;
                        }
                        if (parseResult > 5000)
                        {
                            EmailPageCheck = true;
                        }
                    }
                    else
                    {
                        currentPage = PageSize;
                    }
                }
            }

            // pagingCookie and pageNumber come from the caller by ref, so each call asks for the
            // page after the one the previous call returned.
            string xml = AddPagingDetail(fetchXml, pagingCookie, pageNumber, currentPage);

            RetrieveMultipleRequest fetchRequest = new RetrieveMultipleRequest
            {
                Query = new FetchExpression(xml)
            };

            // A single RetrieveMultiple call fetches one page only; the loop in the caller drives
            // the further pages.
            EntityCollection ReceivedRecords = ((RetrieveMultipleResponse)service.Execute(fetchRequest)).EntityCollection;
            list = list.Concat(ReceivedRecords.Entities).ToList();

            if (EmailPageCheck && list.Count >= parseResult)
            {
                moreRecords = false;
            }
            // When the server reports more rows, the page number and the server's paging cookie
            // are advanced through the ref parameters, and moreRecords tells the caller's while
            // loop to call again; otherwise the loop stops after this page.
            if (ReceivedRecords.MoreRecords)
            {
                pageNumber = pageNumber + 1;
                pagingCookie = ReceivedRecords.PagingCookie;
                moreRecords = true;
            }
            else
            {
                moreRecords = false;
            }

            // Returns only the rows of this page, never an accumulation across pages; the callers
            // process and write each page before asking for the next.
            return list;
        }

        #endregion

        #region Process Email

        /// <summary>
        /// Builds one queue row per matching email and writes the rows page by page; any exception
        /// is logged and rethrown, which stops the note pass as well.
        /// </summary>
        private static void ProcessWaitingEmails(OrganizationService service)
        {
            try
            {
                Logging("Email - Processing Emails ... ", true, true);
                Entity oPowerAttachmentEmailProcessQueue = null;
                List<Entity> QueueData = null;
                // The outer link to the email queue entity joined on popat_name combined with the
                // null condition keeps only emails that have no queue row yet, so a rerun skips
                // emails already queued by an earlier run. Only emails with at least one
                // attachment and one of the listed status codes are returned.
                var emailFetch = @" <fetch version='1.0' output-format='xml-platform' mapping='logical' no-lock='true' distinct='false' >
                            <entity name='email'>                                    
                            <attribute name='subject' />
                            <attribute name='attachmentcount' />
                            <attribute name='regardingobjectid' />
                            <link-entity name='popat_powerattachmentprocessqueueemail' from='popat_name' to='activityid' link-type='outer' alias='queue' />
                            <filter type='and'>
                                <condition attribute='attachmentcount' value='0' operator='gt' />
                                <condition attribute='statuscode' operator='in'>
                                    <value>2</value>
                                    <value>3</value>	
                                    <value>4</value>	                                                                                                 
                                    <value>6</value>	                                                                                                 
                                </condition>	  
                                <condition entityname='queue' attribute='popat_name' operator='null'/>             
                            </filter>                                                                                         
                            </entity>
	                        </fetch>";

                List<Entity> ReceivedRecords = new List<Entity>();
                // Paging starts at page 1 with no cookie; AddPagingDetail adds the paging-cookie
                // attribute only once a cookie has been returned.
                int pageNumber = 1;
                int Count = 0;
                bool moreRecords = true; string pagingCookie = null;

                // moreRecords starts true so the first page is always requested; GetRecords then
                // sets it from the server's MoreRecords flag.
                while (moreRecords)
                {
                    // Count sums the rows of every page, so the "Total Processed Email" log line
                    // grows across pages while QueueData holds only the current page.
                    ReceivedRecords = GetRecords(emailFetch, service, ref pagingCookie, ref pageNumber, ref moreRecords);

                    if ((ReceivedRecords != null) && (ReceivedRecords.Count > 0))
                    {
                        QueueData = new List<Entity>();
                        Count += ReceivedRecords.Count;

                        int num = 0;
                        EntityReference regardingObject = new EntityReference();

                        foreach (var item in ReceivedRecords)
                        {
                            string StatusName = string.Empty;
                            // Status starts as waiting. The exclusion check below may change it,
                            // and the extension check after that overrides it, so an excluded
                            // parent whose attachments are all unsupported ends up with the
                            // unsupported status and message.
                            int iStatus = EmailQueueHelper.WAITING_PROCESS; //Default Value for Email Queue, Waiting Process 

                            string EmailID = item.Id.ToString();
                            string EmailSubject = item.GetAttributeValue<string>("subject");
                            // An email with no regarding record gets an empty reference, whose
                            // null LogicalName makes CheckValidEntity return 0 and whose Id is
                            // Guid.Empty when written to popat_parentid.
                            regardingObject = item.GetAttributeValue<EntityReference>("regardingobjectid") ?? new EntityReference();

                            //Validating Entity for Exclude list
                            if (CheckValidEntity(service, excludedEntityListPAT, regardingObject.LogicalName) == EmailQueueHelper.PROCESSED_EXCLUDED)
                            {
                                iStatus = EmailQueueHelper.PROCESSED_EXCLUDED;
                                StatusName = "[" + regardingObject.LogicalName + "] was excluded in the Settings";
                            }

                            int EmailAttachmentCount = item.GetAttributeValue<int>("attachmentcount");

                            //Retriveing Email Attachment details MaxFileSize, ToatalFilesize and File type list for each 
                            Tuple<int, int, List<string>> listEmailAttachment = GetAttachmentsDetailforEmail(service, EmailID);

                            //Validating File type from Supported Extnesions 
                            if (CheckFileType(service, listEmailAttachment.Item3) == EmailQueueHelper.PROCESSED_NO_ATTACHMENT)
                            {
                                iStatus = EmailQueueHelper.PROCESSED_NO_ATTACHMENT;
                                StatusName = "Extension(s) are not supported";
                            }

                            // Prints one progress line per email, for example "1. Invoice
                            // (account) -> 2(pdf,xlsx) -> Waiting Process"; num restarts at 0 on
                            // each page.
                            Console.WriteLine($"\t{num + 1}. {EmailSubject} ({regardingObject.LogicalName}) -> {EmailAttachmentCount}" +
                                $"({string.Join(",", listEmailAttachment.Item3)}) -> {GetStatusName(iStatus)}");

                            //Create Entity Object for Email Process Queue
                            oPowerAttachmentEmailProcessQueue = new Entity("popat_powerattachmentprocessqueueemail");
                            // popat_name holds the email id as a string; it is the column the
                            // fetch's link-entity joins on, which is what keeps this email out of
                            // later runs once the row exists.
                            oPowerAttachmentEmailProcessQueue["popat_name"] = EmailID;
                            oPowerAttachmentEmailProcessQueue["popat_maxfilesize"] = listEmailAttachment.Item1;
                            oPowerAttachmentEmailProcessQueue["popat_totalfilesize"] = listEmailAttachment.Item2;
                            oPowerAttachmentEmailProcessQueue["popat_errormessage"] = StatusName;
                            oPowerAttachmentEmailProcessQueue["popat_parentid"] = regardingObject.Id.ToString();
                            oPowerAttachmentEmailProcessQueue["popat_parentlogicalname"] = regardingObject.LogicalName;
                            // The status is written as an option set value so the queue entity's
                            // status reason column receives the same code that GetStatusName
                            // printed.
                            oPowerAttachmentEmailProcessQueue["popat_statusreason"] = new OptionSetValue(iStatus);

                            QueueData.Add(oPowerAttachmentEmailProcessQueue);

                            num++;
                        }

                        Logging($"Email - Number of email records to be saved : {QueueData.Count}", true, true);

                        //For Execute Multiple requests to be created in a batch
                        //Check the maximum value of Max Batch Size for the service before setting its value.
                        int batchSize = 1000;

                        // Collects failed creates across all batches of this page so they can be
                        // logged once after the loop.
                        StringBuilder strb = new StringBuilder();

                        //Execute Multiple method with batch size as 1000 is being used to seperate entity records in batches
                        if (QueueData.Count > 0)
                        {
                            // Splits the page into slices of up to 1000 creates. With 2500 rows
                            // the slices are 0–999, 1000–1999, and then 3000 > 2500 shrinks
                            // batchSize to 500 for 2000–2499; with the default 50 rows the first
                            // check shrinks it to 50 and there is a single slice.
                            for (int a = 0; a < QueueData.Count; a += batchSize)
                            {
                                // Shrinks only the last slice so GetRange never reads past the end
                                // of the list; since a then passes QueueData.Count, the loop ends
                                // right after that slice.
                                if (a + batchSize > QueueData.Count)
                                {
                                    batchSize = (QueueData.Count - a);
                                }
                                   BulkCreate(QueueData.GetRange(a, batchSize), service, ref strb);
                            }
                        }
                        Logging($"Email - Inserting Email Completed, Total Processed Email : {Count}", true);

                        // strb is empty when every create succeeded, so this extra log line
                        // appears only when BulkCreate recorded failures.
                        if (!string.IsNullOrEmpty(strb.ToString()))
                        {
                            Logging($"Email - Record with error. Email Id: {strb}", true);
                        }
                    }
                    else
                    {
                        Logging("Email - No email to process", true, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging("Message : " + ex.Message + " \nTrace: " + ex.StackTrace.ToString(), false);
                Console.WriteLine("Message : " + ex.Message + " ");
                // Rethrows after logging so the failure reaches the unhandled exception handler
                // registered in Main.
                throw;
            }
            Logging("Email - End of processing emails ", true, true);
        }
        

        #endregion

        #region Connection

        /// <summary>
        /// Builds a CrmConnection from a connection string with Server, Username and Password keys
        /// plus fixed DeviceID and DevicePassword values; the values are concatenated as given, so
        /// the callers trim them first.
        /// </summary>
        private static CrmConnection GetCrmConnectionString(string Server, string UserName, string Password)
        {
            return CrmConnection.Parse("Server=" + Server + ";" + "Username=" + UserName + ";" + "Password=" + Password +
                "; DeviceID=YOUR_DEVICE_ID; DevicePassword=YOUR_DEVICE_PASSWORD;");
        }

        #endregion

        #region Process Notes

        /// <summary>
        /// Mirrors ProcessWaitingEmails for notes: one queue row per note that carries a file and
        /// has no note queue row yet, written page by page in batches, with errors logged and
        /// rethrown.
        /// </summary>
        private static void ProcessWaitingNotes(OrganizationService service)
        {
            try
            {
                Logging("Note - Processing Notes... ", true, true);
                Entity oPowerAttachmentNoteProcessQueue = null;
                List<Entity> QueueData = null;
                // Notes are kept only when filesize is above zero and the outer link to the note
                // queue entity finds no row with a matching popat_name.
                var noteFetch = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' no-lock='true' distinct='false'  >
                            <entity name='annotation'>
                                <attribute name='subject' />
                                <attribute name='annotationid' />
                                <attribute name='filename' />
                                <attribute name='filesize' />
                                <attribute name='objectid' />
                                <attribute name='mimetype' />
                                <link-entity name='popat_powerattachmentprocessqueuenotes' from='popat_name' to='annotationid' link-type='outer' alias='queue' />                                                                                          
                                <filter type='and'>    
                                    <condition attribute='filesize' value='0' operator='gt' />
                                    <condition entityname='queue' attribute='popat_name' operator='null'/>             
                                </filter>                                                                                         
                            </entity>
                        </fetch>";

                List<Entity> ReceivedRecords = new List<Entity>();
                int pageNumber = 1;//Paging the results
                int Count = 0;
                string pagingCookie = null;
                bool moreRecords = true;

                while (moreRecords)
                {
                    // Shares GetRecords with the email pass, so the MaxEmailToReterieve setting
                    // also decides the page size for notes.
                    ReceivedRecords = GetRecords(noteFetch, service, ref pagingCookie, ref pageNumber, ref moreRecords);

                    if ((ReceivedRecords != null) && (ReceivedRecords.Count > 0))
                    {
                        QueueData = new List<Entity>();
                        Count += ReceivedRecords.Count;

                        EntityReference regardingObject = new EntityReference();
                        int num = 0;

                        foreach (var item in ReceivedRecords)
                        {
                            string StatusName = string.Empty;
                            int iStatus = EmailQueueHelper.WAITING_PROCESS; //Default Value for Notes Queue, Waiting Process 

                            string NoteID = item.Id.ToString();
                            string NoteSubject = item.GetAttributeValue<string>("subject");
                            string FileName = string.Empty;

                            // A missing filename becomes an empty string, which
                            // CheckFileTypeForNote treats as having no extension and so marks as
                            // unsupported.
                            if (string.IsNullOrEmpty(item.GetAttributeValue<string>("filename")))
                            {
                                FileName = string.Empty;
                            }
                            else
                            {
                                FileName = item.GetAttributeValue<string>("filename");
                            }

                            // GetAttributeValue<int> yields 0 when the attribute is absent; the
                            // fetch filter already limits rows to positive sizes.
                            int FileSize = item.GetAttributeValue<int>("filesize");

                            // Notes use objectid as their parent, where emails use
                            // regardingobjectid; a note without one gets an empty reference and is
                            // never treated as excluded.
                            regardingObject = item.GetAttributeValue<EntityReference>("objectid") ?? new EntityReference();

                            //Validating Entity for Exclude list
                            if (CheckValidEntity(service, excludedEntityListPAT, regardingObject.LogicalName) == EmailQueueHelper.PROCESSED_EXCLUDED)
                            {
                                iStatus = EmailQueueHelper.PROCESSED_EXCLUDED;
                                StatusName = "[" + regardingObject.LogicalName + "] was excluded in the Settings";
                            }

                            
                            //Validating File type from Supported Extnesions 
                            if (CheckFileTypeForNote(service, FileName) == EmailQueueHelper.PROCESSED_NO_ATTACHMENT)
                            {
                                // Overrides any exclusion status set above, as in the email pass.
                                iStatus = EmailQueueHelper.PROCESSED_NO_ATTACHMENT;
                                StatusName = "Extension is not supported";
                            }


                            Console.WriteLine($"\t{num + 1}. {NoteSubject} ({regardingObject.LogicalName}) -> "+ FileName + $" ({FileSize}) -> " + GetStatusName(iStatus));


                            //Create Entity Object for Notes Process Queue
                            oPowerAttachmentNoteProcessQueue = new Entity("popat_powerattachmentprocessqueuenotes");
                            // The note id is stored as text in popat_name, the join column of the
                            // note fetch's link-entity, so this note is skipped on later runs once
                            // the row exists.
                            oPowerAttachmentNoteProcessQueue["popat_name"] = item.Id.ToString();
                            oPowerAttachmentNoteProcessQueue["popat_filesize"] = FileSize;
                            oPowerAttachmentNoteProcessQueue["popat_filename"] = FileName;
                            oPowerAttachmentNoteProcessQueue["popat_errormessage"] = StatusName;
                            oPowerAttachmentNoteProcessQueue["popat_parentid"] = regardingObject.Id.ToString();
                            oPowerAttachmentNoteProcessQueue["popat_mimetype"] = item.GetAttributeValue<string>("mimetype");
                            oPowerAttachmentNoteProcessQueue["popat_parentlogicalname"] = regardingObject.LogicalName;
                            oPowerAttachmentNoteProcessQueue["popat_statusreason"] = new OptionSetValue(iStatus);

                            QueueData.Add(oPowerAttachmentNoteProcessQueue);
                            num++;
                        }

                        Logging($"Note - Number of Notes Records Retreived : {QueueData.Count}", true, true);

                        //For Execute Multiple requests to be created in a batch
                        //Check the maximum value of Max Batch Size for the service before setting its value.
                        int batchSize = 1000;

                        StringBuilder strb = new StringBuilder();

                        //Execute Multiple method with batch size as 1000 is being used to seperate entity records in batches
                        if (QueueData.Count > 0)
                        {
                            // Same slicing as the email pass: slices of 1000 creates, with the
                            // last slice shrunk to the remaining count.
                            for (int a = 0; a < QueueData.Count; a += batchSize)
                            {
                                if (a + batchSize > QueueData.Count)
                                {
                                    batchSize = (QueueData.Count - a);
                                }

                                BulkCreate(QueueData.GetRange(a, batchSize), service, ref strb);
                            }
                        }
                        Logging($"Note - Inserting Notes Completed, Total Processed Notes : {Count}", true, true);

                        if (!string.IsNullOrEmpty(strb.ToString()))
                        {
                            Logging("Note - Fault Records :" + strb.ToString(), true);
                        }
                    }
                    else
                    {
                        Logging("Note - No notes to Process. ", true, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs message and stack trace to the file only, prints the message on screen,
                // then rethrows to the domain handler.
                Logging("Note - Message : " + ex.Message + " \nTrace: " + ex.StackTrace.ToString(), false);
                Console.WriteLine("Note - Message : " + ex.Message + " ");
                throw;
            }
            Logging("Note - End of processing notes ", true, true);
        }


        #endregion

        #region Private Methods

        #region Check PowerAttachment Solution Installed 

        /// <summary>
        /// Returns true only when the organization's metadata lists an entity named
        /// popat_powerattachment; an empty metadata list also yields false.
        /// </summary>
        private static bool PowerAttachmentInstalled(OrganizationService service)
        {
            bool result = false;
            try
            {
                List<string> lstEntities = new List<string>();

                // The list is filled in place by RetrieveEntities; any error there is logged and
                // rethrown here again, and ReadAndTestUserCredentials turns it into a failed
                // attempt.
                RetrieveEntities(service, ref lstEntities);
                if (lstEntities != null && lstEntities.Count > 0)
                {
                    if (lstEntities.Contains("popat_powerattachment"))
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }

            }
            catch (Exception ex)
            {
                Logging("Message : " + ex.Message + " \nTrace: " + ex.StackTrace.ToString(), false);
                Console.WriteLine("Message : " + ex.Message + " ");
                throw;
            }
            return result;
        }

        #region Gathering A List Of Existing Entities
        /// <summary>
        /// Uses Request/Response to gather information about all the entities within the target CRM instance.
        /// </summary>
        /// <param name="service">Authenticated CrmService object</param>
        /// <param name="entities">List that receives the logical names of all entities</param>
        private static void RetrieveEntities(OrganizationService service, ref List<string> entities)
        {
            try
            {

                // Requesting only the Entity filter returns entity-level metadata without
                // attributes or relationships, which keeps the response small since only logical
                // names are needed; RetrieveAsIfPublished also includes unpublished changes.
                RetrieveAllEntitiesRequest request = new RetrieveAllEntitiesRequest
                {
                    EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Entity,
                    RetrieveAsIfPublished = true
                };

                // Every entity's logical name is appended to the caller's list, so names already
                // in that list are kept.
                RetrieveAllEntitiesResponse response = (RetrieveAllEntitiesResponse)service.Execute(request);

                foreach (var entityMetadata in response.EntityMetadata)
                {
                    entities.Add(entityMetadata.LogicalName);
                }
            }
            catch (Exception ex)
            {
                Logging("Message : " + ex.Message + " \nTrace: " + ex.StackTrace.ToString(), false);
                Console.WriteLine("Message : " + ex.Message + " ");
                throw;
            }
        }
        #endregion

        #endregion

        #region Add paging details to fetchXML
        /// <summary>
        /// Add paging details to fetchXML
        /// </summary>
        /// <param name="xml">Fetch xml</param>
        /// <param name="cookie">Paging value</param>
        /// <param name="page">Current Page</param>
        /// <param name="count">Count per page</param>
        /// <returns>Updated fetch xml</returns>
        private static string AddPagingDetail(string xml, string cookie, int page, int count)
        {
            // The fetch text is parsed into a DOM so the paging attributes can be set on the root
            // fetch element without string editing.
            var stringReader = new StringReader(xml);
            var reader = new XmlTextReader(stringReader);
            var doc = new XmlDocument();
            doc.Load(reader);

            var attrs = doc.DocumentElement.Attributes;

            // The first page has no cookie, so the attribute is added only from the second request
            // on; the cookie value is escaped when the document is written back, so its markup
            // survives as an attribute value.
            if (cookie != null)
            {
                var pagingAttr = doc.CreateAttribute("paging-cookie");
                pagingAttr.Value = cookie;
                attrs.Append(pagingAttr);
            }

            // For page 2 with count 50 the root element gains page="2" and count="50" after any
            // paging-cookie attribute, and its existing attributes stay as they are.
            var pageAttr = doc.CreateAttribute("page");
            pageAttr.Value = Convert.ToString(page);
            attrs.Append(pageAttr);

            var countAttr = doc.CreateAttribute("count");
            countAttr.Value = Convert.ToString(count);
            attrs.Append(countAttr);

            var sb = new StringBuilder(1024);
            var stringWriter = new StringWriter(sb);

            // Writing through XmlTextWriter into the StringBuilder returns the updated fetch as a
            // single string; closing the writer flushes it before sb is read.
            var writer = new XmlTextWriter(stringWriter);
            doc.WriteTo(writer);
            writer.Close();
            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Every message is appended to the log file whether or not it is shown on screen; Mark
        /// only changes the console colour.
        /// </summary>
        private static void Logging(string messageText, bool displayInScreen, bool Mark = false)
        {
            string path = "PowerAttachmentLog.txt";
            // The relative path resolves against the current working directory; the file is
            // created on first use and appended to afterwards, and the using block closes it after
            // each line.
            using (StreamWriter sw = File.Exists(path) ? File.AppendText(path) : File.CreateText(path))
            {
                // Timestamps use a day/month/year format with a 24-hour clock followed by the
                // AM/PM designator, for example "05/03/2024 14:07:09 PM".
                sw.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss tt") + " - " + messageText);
            }

            // Messages logged with displayInScreen false, such as stack traces, go to the file
            // only.
            if (displayInScreen)
            {
                if (Mark)
                {
                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss tt") + " - " + messageText);
                    Console.ResetColor();
                }
                else
                {
                    Console.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss tt") + " - " + messageText);
                }
            }
        }

        /// <summary>
        /// Sends all creates for one slice in a single ExecuteMultiple call and appends a line to
        /// the caller's StringBuilder for each create that faulted.
        /// </summary>
        private static void BulkCreate(List<Entity> entities, OrganizationService service, ref StringBuilder FaultedEmailIDs)
        {
            // ContinueOnError lets the remaining creates run after one fails, and ReturnResponses
            // makes the server return an entry for each request, so faults can be matched back by
            // index.
            ExecuteMultipleRequest createMultipleRequest = new ExecuteMultipleRequest
            {
                Settings = new ExecuteMultipleSettings
                {
                    ContinueOnError = true,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection()
            };

            string EntityType = "";

            // EntityType ends up as the last entity's logical name; both callers pass slices of a
            // single queue entity, so it names the whole batch.
            foreach (var entity in entities)
            {
                CreateRequest createRequest = new CreateRequest
                {
                    Target = entity
                };
                EntityType = entity.LogicalName;
                createMultipleRequest.Requests.Add(createRequest);
            }
            ExecuteMultipleResponse createMultipleResponse =
                (ExecuteMultipleResponse)service.Execute(createMultipleRequest);

            var faultedRequests = new List<Guid>();
            // RequestIndex is the position of the request within createMultipleRequest.Requests,
            // so it selects the create that produced this response.
            foreach (var response in createMultipleResponse.Responses)
            {
                var requestId = response.RequestIndex;

                if (response.Fault != null)
                {
                    // Uses the request's RequestId, or Guid.Empty when none was assigned, as the
                    // identifier in the fault lines.
                    var faultedRequestId = createMultipleRequest.Requests[requestId].RequestId.GetValueOrDefault(Guid.Empty);
                    faultedRequests.Add(faultedRequestId);

                    // Appends to the caller's builder, so faults from all slices of one page end
                    // up in a single log line in the calling pass.
                    FaultedEmailIDs.AppendLine(EntityType + " ID :" + faultedRequestId.ToString());
                    Logging("Faulted: " + EntityType + " - ID : " + faultedRequestId.ToString(), true);
                }
            }
        }

        #region UC flow
        /// <summary>
        /// Read the user credential to connect CRM
        /// </summary>
        private static bool ReadAndTestUserCredentials()
        {
            // Success stays false unless the connection test below completes and the required
            // entity is found.
            bool Success = false;
            Console.WriteLine(" ");
            Console.Write("Please provide valid organization URL: ");
            OrganizationUrl = Console.ReadLine();
            // Each prompt repeats until the input has a non-whitespace character; surrounding
            // spaces are kept here and trimmed later.
            while (string.IsNullOrWhiteSpace(OrganizationUrl))
            {
                Console.WriteLine("Organization url can't be empty ");
                Console.Write("Please provide valid organization URL: ");
                OrganizationUrl = Console.ReadLine();
            }

            Console.Write("\tEnter Username: ");
            UserName = Console.ReadLine();
            while (string.IsNullOrWhiteSpace(UserName))
            {
                Console.WriteLine("Username can't be empty ");
                Console.Write("\t Enter Username: ");
                UserName = Console.ReadLine();
            }

            Console.Write("\tEnter Password: ");
            // Read without echo by ReadPassword; a password made only of spaces is rejected by the
            // loop.
            Password = ReadPassword();
            while (string.IsNullOrWhiteSpace(Password))
            {
                Console.WriteLine("Password can't be empty: ");
                Console.Write("\t Enter Password: ");
                Password = ReadPassword();
            }

            try
            {
                // Building the connection only parses the string, so the actual test is the
                // metadata request made through PowerAttachmentInstalled below.
                var crmConnection = GetCrmConnectionString(OrganizationUrl.Trim(), UserName.Trim(), Password.Trim());

                if (crmConnection != null)
                {
                    Console.WriteLine();
                    Logging("Please wait verifying CRM connectivity ... ", true);
                    // Written on every attempt, so failed attempts leave several start lines in
                    // the log file.
                    Logging("Start of Power Attachment Utility ", true, true);

                    using (var svc = new OrganizationService(crmConnection))
                    {
                        // Connection and authentication errors surface here as exceptions and end
                        // in the catch below, so a wrong password causes a reprompt rather than a
                        // crash.
                        Success = PowerAttachmentInstalled(svc);

                        //If Power Attachment Solution doesn't Exist on Organisation 
                        if (!Success)
                        {
                            Console.WriteLine("");
                            Console.WriteLine("Power Attachment Doesn't exist on Organization.. ");

                            // Waits for Enter so the message stays visible before Main asks for
                            // the credentials again.
                            Console.ReadLine();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Every exception, whatever its cause, is turned into a failed attempt, so Main
                // simply prompts again.
                Success = false;
            }

            return Success;
        }

        #endregion

        #region UnHandledException

        /// <summary>
        /// Last-resort handler for exceptions that no code catches, including those rethrown by the
        /// processing passes.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var strMessage = "";

            Exception exc = (Exception)e.ExceptionObject;
            // Logs the inner exception's message when there is one, on the basis that the outer
            // exception may only wrap it; only the message is written, not the stack trace.
            if (exc.InnerException != null)
            {
                strMessage = exc.InnerException.Message;
            }
            else
            {
                strMessage = exc.Message;
            }
            Logging("Exception : " + strMessage, false);
            Console.WriteLine("Error: " + strMessage);
            // Waits for Enter so the error stays on screen, then exits with code 1 so a calling
            // script can tell that the run failed.
            Console.ReadLine();
            System.Environment.Exit(1);

        }

        #endregion

        #region Check Password

        /// <summary>
        /// Reads keys until Enter without echoing them, and prints a star for each key that is
        /// added.
        /// </summary>
        private static string ReadPassword()
        {
            string pass = "";
            // ReadKey(true) hides the typed character; the Enter key ends the loop without being
            // added to the result.
            for (System.ConsoleKeyInfo key = Console.ReadKey(true); key.Key != ConsoleKey.Enter; key = Console.ReadKey(true))
            {
                // Every key other than Backspace appends its KeyChar and prints a star.
                if (key.Key != ConsoleKey.Backspace)
                {
                    Console.Write("*");
                    pass += key.KeyChar.ToString();
                }
                else if (key.Key == ConsoleKey.Backspace && !string.IsNullOrEmpty(pass))
                {
                    // Backspace removes the last character only when the password is not empty; on
                    // an empty password it is ignored, so no star is erased.
                    pass = pass.Substring(0, pass.Length - 1);
                    int CursorPosition = Console.CursorLeft;
                    // Moves the cursor back one column, overwrites the star with a space and moves
                    // back again, so the next star lands where the erased one was.
                    Console.SetCursorPosition(CursorPosition - 1, Console.CursorTop);
                    Console.Write(" ");
                    Console.SetCursorPosition(CursorPosition - 1, Console.CursorTop);
                }
            }
            Console.WriteLine();
            return pass;
        }


        #endregion

        #region Output Banner

        /// <summary>
        /// Prints the fixed ASCII-art title in green and then restores the console colours.
        /// </summary>
        private static void Banner()
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(@"  _   _   _   _   _   _   _   _   _   _   _   _   _   _   _     _   _   _   _   _   _   _  ");
            Console.WriteLine(@" / \ / \ / \ / \ / \ / \ / \ / \ / \ / \ / \ / \ / \ / \ / \   / \ / \ / \ / \ / \ / \ / \ ");
            Console.WriteLine(@"( P | o | w | e | r | A | t | t | a | c | h | m | e | n | t ) ( U | t | i | l | i | t | y )");
            Console.WriteLine(@" \_/ \_/ \_/ \_/ \_/ \_/ \_/ \_/ \_/ \_/ \_/ \_/ \_/ \_/ \_/   \_/ \_/ \_/ \_/ \_/ \_/ \_/ ");
            Console.WriteLine();
            Console.ResetColor();

        }
        #endregion

        #region Get File Size

        /// <summary>
        /// Queries the attachments of one email and returns the largest file size, the sum of all
        /// sizes and the list of extensions found; an email with no attachments returns (0, 0,
        /// empty list).
        /// </summary>
        private static Tuple<int, int, List<string>> GetAttachmentsDetailforEmail(IOrganizationService service, string EmailID)
        {
            int MaxFileSize = 0;
            int TotalFilesSize = 0;
            string filetype = string.Empty;
            List<string> FileExtensionList = new List<string>();
            try
            {

                // The email id is placed straight into the objectid condition, so the query
                // returns the activitymimeattachment rows that belong to that email.
                string fileAttachment = @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' no-lock='true' >
                        <entity name='activitymimeattachment' >                                                                                               
                        <attribute name='filename' />
                        <attribute name='filesize' />                                                                                                
                        <attribute name='objectid' />
                        <filter type='and'>
                            <condition attribute='objectid' operator='eq' value='" + EmailID + @"' />
                        </filter>
                        </entity>
                    </fetch>";

                RetrieveMultipleRequest fetchRequest = new RetrieveMultipleRequest
                {
                    Query = new FetchExpression(fileAttachment)
                };

                // All attachments come back in one RetrieveMultiple call with no paging.
                EntityCollection ReceivedAttachments = ((RetrieveMultipleResponse)service.Execute(fetchRequest)).EntityCollection;
                if (ReceivedAttachments != null && ReceivedAttachments.Entities.Count > 0)
                {
                    int j = 0;

                    foreach (Entity att_mime_item in ReceivedAttachments.Entities)
                    {
                        var FileSize = att_mime_item.GetAttributeValue<int>("filesize");
                        var FileName = att_mime_item.GetAttributeValue<string>("filename") ?? string.Empty;
                        filetype = string.Empty;
                        string AttachmentExtension = string.Empty;

                        // Only names longer than two characters that contain a dot contribute an
                        // extension: "a.pdf" adds "pdf", "ab" adds nothing, and "report." adds an
                        // empty string, which CheckFileType counts as unsupported.
                        if (FileName.Contains(".") && FileName.Length > 2)
                        {
                            // Path.GetExtension returns the part after the last dot, so
                            // "data.tar.gz" adds "gz".
                            AttachmentExtension = Path.GetExtension(FileName).TrimStart('.');
                            FileExtensionList.Add(AttachmentExtension);
                        }

                        // The first attachment seeds both totals and later ones update them; sizes
                        // 100, 300 and 200 give a maximum of 300 and a total of 600.
                        if (j == 0)
                        {
                            MaxFileSize = FileSize;
                            TotalFilesSize = FileSize;
                        }
                        else
                        {
                            if (FileSize > MaxFileSize)
                            {
                                MaxFileSize = FileSize;
                            }
                            TotalFilesSize = TotalFilesSize + FileSize;
                        }
                        j++;
                    }
                    // Clears the fetched entities once their values have been copied into the
                    // locals.
                    ReceivedAttachments.Entities.Clear();
                }
            }
            catch (Exception)
            {
                throw;
            }

            // The tuple items are the maximum size, the total size and the extension list, which
            // ProcessWaitingEmails reads as Item1, Item2 and Item3.
            return new Tuple<int, int, List<string>>(MaxFileSize, TotalFilesSize, FileExtensionList);
        }

        #endregion

        #region Validation Methods

        #region Check Valid Entity
        /// <summary>
        /// Check Valid Entity from Excluded Entities
        /// </summary>
        /// <param name="service"></param>
        /// <param name="eeList"></param>
        /// <param name="ParentEntity"></param>
        /// <returns></returns>
        private static int CheckValidEntity(IOrganizationService service, List<string> eeList, string ParentEntity)
        {
            // 0 means not excluded; the service parameter is not used.
            int status = 0;

            // The parent name is trimmed and compared without regard to case, so " Account "
            // matches "account"; a null or blank name never counts as excluded.
            if (!String.IsNullOrWhiteSpace(ParentEntity) && eeList.Contains(ParentEntity.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                status = EmailQueueHelper.PROCESSED_EXCLUDED;
            }

            return status;
        }
        #endregion

        #region Check File type for Email 
        /// <summary>
        /// Returns PROCESSED_NO_ATTACHMENT only when every attachment's extension is unsupported; a
        /// single supported extension keeps the status at 0.
        /// </summary>
        private static int CheckFileType(IOrganizationService service, List<string> ExtList)
        {
            int status = 0;
            // Counts attachments whose extension is missing from SupportedExtensions, to be
            // compared with the list size after the loop.
            int AttachmentsWithUnsupportedExt = 0;
            foreach (var ATT_Ext in ExtList)
            {
                if (!string.IsNullOrWhiteSpace(SupportedExtensions))
                {
                    // For example, with SupportedExtensions "pdf,docx", the list ["PDF", "exe"]
                    // counts one unsupported extension out of two, so the result is 0.
                    bool flag = SupportedExtensions.Split(',').Any(ext => ext.Trim().Equals(ATT_Ext, StringComparison.OrdinalIgnoreCase));
                    // An empty extension, from a name ending in a dot, is always counted as
                    // unsupported.
                    if (string.IsNullOrEmpty(ATT_Ext))
                    {
                        flag = false;
                    }
                    if (!flag)
                    {
                        AttachmentsWithUnsupportedExt++;
                    }
                }
            }
            // An empty extension list gives 0 == 0 and so the unsupported status. When
            // SupportedExtensions is blank, nothing is counted, so only emails with no extension
            // at all are marked.
            if (AttachmentsWithUnsupportedExt == ExtList.Count)
            {
                status = EmailQueueHelper.PROCESSED_NO_ATTACHMENT;
            }
            return status;
        }
        #endregion

        #region Check File Type For Note 

        /// <summary>
        /// Note counterpart of CheckFileType for the single file name a note carries; returns
        /// PROCESSED_NO_ATTACHMENT or 0.
        /// </summary>
        private static int CheckFileTypeForNote(IOrganizationService service, string FileName)
        {
            int status = 0;
            bool flag = true;

            // Path.GetExtension returns the extension with its leading dot, or an empty string for
            // names without one, including the empty name used for notes with no file name.
            string AttachmentExtension = Path.GetExtension(FileName);
            if (string.IsNullOrEmpty(AttachmentExtension))
            {
                flag = false;
            }
            else
            {
                // Removes the leading dot so ".PDF" becomes "PDF" before the comparison, which
                // ignores case.
                AttachmentExtension = AttachmentExtension.Substring(1);
                if (!string.IsNullOrWhiteSpace(SupportedExtensions))
                {
                    // When SupportedExtensions is blank, flag stays true, so any note with an
                    // extension is left in the waiting status.
                    flag = SupportedExtensions.Split(',').Any(ext => ext.Trim().Equals(AttachmentExtension, StringComparison.OrdinalIgnoreCase));
                }
            }
            // For example, "scan.tif" with SupportedExtensions "pdf,docx" leaves flag false and
            // yields PROCESSED_NO_ATTACHMENT, while "notes.PDF" yields 0.
            if (!flag)
            {
                status = EmailQueueHelper.PROCESSED_NO_ATTACHMENT;
            }
            else
            {
                status = 0;
            }


            return status;
        }
        #endregion

        #endregion

        #region GetStatusName
        /// <summary>
        /// Get th Status Name
        /// </summary>
        /// <param name="status">Status value</param>
        /// <returns></returns>
        private static string GetStatusName(int status)
        {
            // Maps the three status codes to the text printed in the progress lines.
            string StatusName = string.Empty;
            switch (status)
            {
                case EmailQueueHelper.WAITING_PROCESS:
                    StatusName = "Waiting Process";
                    break;
                case EmailQueueHelper.PROCESSED_NO_ATTACHMENT:
                    StatusName = "Unsupported Extension(s)";
                    break;
                case EmailQueueHelper.PROCESSED_EXCLUDED:
                    StatusName = "Excluded Entity";
                    break;
            }
            // Any other code returns an empty string, so the progress line simply ends after the
            // arrow.
            return StatusName;
        }
        #endregion

        #endregion

    }
}
