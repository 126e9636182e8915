// Replacement of Microsoft.Xrm.Client, which no registry here serves: the wire that the
// OrganizationService replacement and the stand-in CRM organization (stubs/CrmServer) both speak.
// Requests, responses and faults are written by DataContractSerializer with the Microsoft.Xrm.Sdk
// known types; the user and password travel in a Basic authorization header.
namespace Microsoft.Xrm.Client
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;
    using Microsoft.Xrm.Sdk;

    public static class CrmWire
    {
        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(object),
            typeof(Entity).Assembly.GetExportedTypes().Where(t => !t.IsAbstract && !t.IsGenericTypeDefinition &&
                (t.IsDefined(typeof(DataContractAttribute), false) || t.IsDefined(typeof(CollectionDataContractAttribute), false))));

        public static void Write(Stream stream, object message)
        {
            Serializer.WriteObject(stream, message);
        }

        public static object Read(Stream stream)
        {
            return Serializer.ReadObject(stream);
        }

        public static string Credentials(string userName, string password)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
        }

        /// <summary>The user name and password of a Basic authorization header, or nulls.</summary>
        public static string[] ReadCredentials(string header)
        {
            if (header == null || !header.StartsWith("Basic ")) return new string[2];
            return Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
        }
    }
}
