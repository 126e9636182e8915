// Replacement of Microsoft.Xrm.Client, which no registry here serves: an IOrganizationService that
// posts each request to the organization's Server URL over the wire of CrmWire.
namespace Microsoft.Xrm.Client.Services
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.ServiceModel;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;

    public class OrganizationService : IOrganizationService, IDisposable
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly CrmConnection connection;

        public OrganizationService(CrmConnection connection)
        {
            this.connection = connection;
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            var body = new MemoryStream();
            CrmWire.Write(body, request);
            // Each request goes as one POST of its serialized form to the Server URL as given,
            // with the user and password in a Basic header. The library instead speaks SOAP to the
            // organization's service endpoint with its own sign-in.
            var message = new HttpRequestMessage(HttpMethod.Post, connection.ServiceUri) { Content = new ByteArrayContent(body.ToArray()) };
            message.Headers.Authorization = new AuthenticationHeaderValue("Basic", CrmWire.Credentials(connection.UserName, connection.Password));
            using (var answer = Http.Send(message))
            {
                if (answer.StatusCode == HttpStatusCode.Unauthorized)
                    throw new UnauthorizedAccessException("The organization refused the user name or password.");
                var result = CrmWire.Read(answer.Content.ReadAsStream());
                var fault = result as OrganizationServiceFault;
                if (fault != null)
                    throw new FaultException<OrganizationServiceFault>(fault, fault.Message);
                return (OrganizationResponse)result;
            }
        }

        public Guid Create(Entity entity) => ((CreateResponse)Execute(new CreateRequest { Target = entity })).id;

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) =>
            ((RetrieveResponse)Execute(new RetrieveRequest { Target = new EntityReference(entityName, id), ColumnSet = columnSet })).Entity;

        public void Update(Entity entity) => Execute(new UpdateRequest { Target = entity });

        public void Delete(string entityName, Guid id) => Execute(new DeleteRequest { Target = new EntityReference(entityName, id) });

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
            Execute(new AssociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) =>
            Execute(new DisassociateRequest { Target = new EntityReference(entityName, entityId), Relationship = relationship, RelatedEntities = relatedEntities });

        public EntityCollection RetrieveMultiple(QueryBase query) => ((RetrieveMultipleResponse)Execute(new RetrieveMultipleRequest { Query = query })).EntityCollection;

        public void Dispose()
        {
        }
    }
}
