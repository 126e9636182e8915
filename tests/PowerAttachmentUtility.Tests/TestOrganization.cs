/*
 * Serves test records from a local organization server and runs the built console program the way
 * a user would. A test adds records with Add, Setting, Email and Note, then calls Start. Start
 * writes the users, entity names and records to a temporary JSON file once and starts an
 * OrganizationServer on a free loopback port. Service, Records and QueueRecord depend on the Url
 * and server that Start sets, so they only work after it. RunUtility runs the program in a
 * pseudo-terminal and answers each prompt in turn. Tracer keeps trace lines in memory.
 */
namespace PowerAttachmentUtility.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.Json;
    using System.Threading;
    using CrmServer;
    using Microsoft.Xrm.Client;
    using Microsoft.Xrm.Client.Services;
    using Microsoft.Xrm.Sdk;

    /// <summary>An organization file that a test writes, served by the stand-in CRM server on a free loopback port.</summary>
    public sealed class TestOrganization : IDisposable
    {
        public const string User = "clerk@contoso.com";
        public const string Password = "s3cret";
        public const string EmailQueue = "popat_powerattachmentprocessqueueemail";
        public const string NoteQueue = "popat_powerattachmentprocessqueuenotes";
        /// <summary>
        /// Start writes these names minus any passed to it, so a test can drop one;
        /// Start(NoteQueue) leaves six entities.
        /// </summary>
        private static readonly string[] Entities = { "popat_powerattachment", "popat_powerattachmentconfiguration", EmailQueue, NoteQueue, "email", "activitymimeattachment", "annotation" };
        /// <summary>
        /// Each record is an anonymous object, so the serializer writes its entity, id and
        /// attributes by those names. The file is written only once, so records added after Start
        /// never reach the server.
        /// </summary>
        private readonly List<object> records = new List<object>();
        private OrganizationServer server;

        public string Url { get; private set; }

        public void Add(string entity, Guid id, Dictionary<string, object> attributes)
        {
            records.Add(new { entity, id, attributes });
        }

        public void Setting(string name, string value)
        {
            Add("popat_powerattachmentconfiguration", Guid.NewGuid(), new Dictionary<string, object> { ["popat_name"] = name, ["popat_value"] = value });
        }

        public Guid Email(string subject, int statuscode, string regarding, params (string Name, int Size)[] files)
        {
            var id = Guid.NewGuid();
            // The status code is wrapped in an object with a Value property. A null regarding
            // stores a null regardingobjectid; otherwise it stores a reference with a new random
            // id. attachmentcount is the number of files given.
            Add("email", id, new Dictionary<string, object> { ["subject"] = subject, ["attachmentcount"] = files.Length, ["statuscode"] = new { Value = statuscode }, ["regardingobjectid"] = regarding == null ? null : Reference(regarding) });
            // Each attachment's objectid names this email's id, tying it to the email.
            foreach (var file in files)
                Add("activitymimeattachment", Guid.NewGuid(), new Dictionary<string, object> { ["filename"] = file.Name, ["filesize"] = file.Size, ["objectid"] = new { LogicalName = "email", Id = id } });
            return id;
        }

        public Guid Note(string subject, string regarding, string filename, int filesize)
        {
            var id = Guid.NewGuid();
            var attributes = new Dictionary<string, object> { ["subject"] = subject, ["filename"] = filename, ["filesize"] = filesize, ["mimetype"] = "application/octet-stream" };
            // With no regarding, the note has no objectid key at all, whereas Email stores a null
            // regardingobjectid.
            if (regarding != null) attributes["objectid"] = Reference(regarding);
            Add("annotation", id, attributes);
            return id;
        }

        /// <summary>
        /// The Id is new and random, so it matches no record added here.
        /// </summary>
        private static object Reference(string entity) => new { LogicalName = entity, Id = Guid.NewGuid() };

        /// <summary>Writes the organization file, with every entity of the solution but those named, and serves it.</summary>
        public TestOrganization Start(params string[] without)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, JsonSerializer.Serialize(new
            {
                users = new[] { new { name = User, password = Password } },
                entities = Entities.Except(without),
                records
            }));
            // Binding port 0 lets the system pick a free port. The listener is stopped before the
            // server starts, so the server can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/Contoso/";
            free.Stop();
            server = new OrganizationServer(Url, file);
            server.Start();
            return this;
        }

        /// <summary>
        /// The connection string is built from Url, which stays unset until Start runs.
        /// </summary>
        public IOrganizationService Service() => new OrganizationService(CrmConnection.Parse("Server=" + Url + ";Username=" + User + ";Password=" + Password));

        public List<Entity> Records(string entity) => server.Records.Where(r => r.LogicalName == entity).ToList();

        /// <summary>
        /// Single throws if no record, or more than one, has a popat_name equal to the id's string
        /// form.
        /// </summary>
        public Entity QueueRecord(string entity, Guid id) => Records(entity).Single(r => r.GetAttributeValue<string>("popat_name") == id.ToString());

        public void Dispose() => server?.Dispose();

        /// <summary>The prompts of a sign-in and their answers.</summary>
        public static (string, string)[] SignIn(string url, string user, string password) =>
            new[] { ("organization URL: ", url), ("Enter Username: ", user), ("Enter Password: ", password) };

        /// <summary>Runs the built program in a pseudo-terminal, as a user does, answering each prompt once it shows;
        /// returns what it printed and its exit code.</summary>
        public static (string Output, int ExitCode) RunUtility(string folder, params (string Prompt, string Answer)[] dialogue)
        {
            // script -qec runs dotnet in a pseudo-terminal and returns the child's exit code, and
            // its typescript goes to /dev/null. The program's dll is taken from the test's own
            // output folder, and it runs in the given folder.
            var start = new ProcessStartInfo("script", "-qec \"dotnet '" + Path.Combine(AppContext.BaseDirectory, "PowerAttachmentUtility.dll") + "'\" /dev/null")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = folder
            };
            start.Environment["TERM"] = "xterm";
            using (var process = Process.Start(start))
            {
                var output = new StringBuilder();
                // A separate thread drains the output, so the program never stalls on a full pipe
                // while this thread waits for prompts. It appends under the same lock the prompt
                // search uses.
                var reader = new Thread(() =>
                {
                    var buffer = new char[4096];
                    int read;
                    while ((read = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                        lock (output) output.Append(buffer, 0, read);
                });
                reader.Start();
                // Each search starts just past the last prompt matched, so a repeated prompt must
                // show again. A prompt "Enter Password: " found at index 40 sets seen to 56.
                var seen = 0;
                foreach (var (prompt, answer) in dialogue)
                {
                    for (var waited = 0; ; waited += 50)
                    {
                        lock (output)
                        {
                            var at = output.ToString().IndexOf(prompt, seen, StringComparison.Ordinal);
                            if (at >= 0) { seen = at + prompt.Length; break; }
                            // The wait counts up in 50 ms steps and gives up after about a minute,
                            // reporting everything printed so far.
                            if (waited > 60000) throw new TimeoutException("No prompt '" + prompt + "' in:\n" + output);
                        }
                        Thread.Sleep(50);
                    }
                    // The carriage return acts as Enter in the terminal.
                    process.StandardInput.Write(answer + "\r");
                    process.StandardInput.Flush();
                }
                if (!process.WaitForExit(60000))
                {
                    // Killing the whole tree also ends the dotnet process running under script.
                    process.Kill(true);
                    throw new TimeoutException("The utility did not exit:\n" + output);
                }
                // The reader thread is joined so no output is lost before the result is built.
                reader.Join();
                return (output.ToString(), process.ExitCode);
            }
        }
    }

    public class Tracer : ITracingService
    {
        public List<string> Lines { get; } = new List<string>();

        /// <summary>
        /// Without arguments the format string is stored as is, so braces in a plain message cannot
        /// make string.Format throw.
        /// </summary>
        public void Trace(string format, params object[] args) => Lines.Add(args.Length == 0 ? format : string.Format(format, args));
    }
}
