// Stand-in for a Dynamics CRM organization, which can't be had here: it answers the messages
// that the utility sends, over the wire of Microsoft.Xrm.Client.CrmWire, with its data in memory.
namespace CrmServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text.Json;
    using System.Threading;
    using Microsoft.Xrm.Client;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Query;

    public class OrganizationServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> users;
        private readonly HashSet<string> entities;

        public List<Entity> Records { get; }

        /// <summary>Loads the organization file: its users, the logical names of its entities and its records.</summary>
        public OrganizationServer(string url, string organizationFile)
        {
            using (var json = JsonDocument.Parse(File.ReadAllText(organizationFile)))
            {
                var root = json.RootElement;
                users = root.GetProperty("users").EnumerateArray().ToDictionary(u => u.GetProperty("name").GetString(), u => u.GetProperty("password").GetString());
                entities = root.GetProperty("entities").EnumerateArray().Select(e => e.GetString()).ToHashSet();
                Records = root.GetProperty("records").EnumerateArray().Select(r =>
                {
                    var record = new Entity(r.GetProperty("entity").GetString(), r.GetProperty("id").GetGuid());
                    foreach (var attribute in r.GetProperty("attributes").EnumerateObject())
                        record[attribute.Name] = Value(attribute.Value);
                    return record;
                }).ToList();
            }
            listener.Prefixes.Add(url);
        }

        private static object Value(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Null) return null;
            if (value.ValueKind == JsonValueKind.Number) return value.GetInt32();
            if (value.ValueKind == JsonValueKind.String) return value.GetString();
            if (value.TryGetProperty("Value", out var option)) return new OptionSetValue(option.GetInt32());
            return new EntityReference(value.GetProperty("LogicalName").GetString(), value.GetProperty("Id").GetGuid());
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                using (var response = context.Response)
                {
                    // One request a connection: the listener drops some kept-alive connections.
                    response.KeepAlive = false;
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    body.Position = 0;
                    var credentials = CrmWire.ReadCredentials(context.Request.Headers["Authorization"]);
                    if (credentials[0] == null || !users.TryGetValue(credentials[0], out var password) || password != credentials[1])
                    {
                        response.StatusCode = 401;
                        continue;
                    }
                    object answer;
                    try
                    {
                        answer = Execute((OrganizationRequest)CrmWire.Read(body));
                    }
                    catch (Exception e)
                    {
                        response.StatusCode = 500;
                        answer = new OrganizationServiceFault { Message = e.Message };
                    }
                    CrmWire.Write(response.OutputStream, answer);
                }
            }
        }

        private OrganizationResponse Execute(OrganizationRequest request)
        {
            // Only these five messages are answered in this stub. Retrieve, Delete, Associate and
            // any other message throw and come back as a fault, though Dynamics serves them.
            switch (request)
            {
                case RetrieveMultipleRequest retrieve:
                    // A QueryExpression, which Dynamics also accepts, fails this cast and comes
                    // back as a fault.
                    return new RetrieveMultipleResponse { ["EntityCollection"] = FetchXml.Run(((FetchExpression)retrieve.Query).Query, Records, entities) };
                case CreateRequest create:
                    return new CreateResponse { ["id"] = Create(create.Target) };
                case UpdateRequest update:
                    var record = Records.FirstOrDefault(r => r.LogicalName == update.Target.LogicalName && r.Id == update.Target.Id)
                        ?? throw new InvalidOperationException(update.Target.LogicalName + " With Id = " + update.Target.Id + " Does Not Exist");
                    // Attributes are stored as sent, with no check against the entity's
                    // attributes, which Dynamics makes before it saves.
                    foreach (var attribute in update.Target.Attributes)
                        record[attribute.Key] = attribute.Value;
                    return new UpdateResponse();
                case ExecuteMultipleRequest multiple:
                    return ExecuteMultiple(multiple);
                case RetrieveAllEntitiesRequest _:
                    // Each entry carries only its logical name, where Dynamics also fills in
                    // attributes, relationships and the rest.
                    return new RetrieveAllEntitiesResponse { ["EntityMetadata"] = entities.Select(e => new EntityMetadata { LogicalName = e }).ToArray() };
                default:
                    throw new InvalidOperationException("The message " + request.RequestName + " is not served by this organization.");
            }
        }

        private Guid Create(Entity target)
        {
            if (!entities.Contains(target.LogicalName))
                throw new InvalidOperationException("The entity with a name = '" + target.LogicalName + "' was not found in the MetadataCache.");
            if (target.Id == Guid.Empty)
                target.Id = Guid.NewGuid();
            Records.Add(target);
            return target.Id;
        }

        private ExecuteMultipleResponse ExecuteMultiple(ExecuteMultipleRequest request)
        {
            var items = new ExecuteMultipleResponseItemCollection();
            for (int i = 0; i < request.Requests.Count; i++)
            {
                var item = new ExecuteMultipleResponseItem { RequestIndex = i };
                try
                {
                    var response = Execute(request.Requests[i]);
                    if (request.Settings.ReturnResponses) item.Response = response;
                }
                catch (Exception e)
                {
                    item.Fault = new OrganizationServiceFault { Message = e.Message };
                }
                if (item.Response != null || item.Fault != null) items.Add(item);
                if (item.Fault != null && !request.Settings.ContinueOnError) break;
            }
            return new ExecuteMultipleResponse { ["Responses"] = items, ["IsFaulted"] = items.Any(i => i.Fault != null) };
        }
    }
}
