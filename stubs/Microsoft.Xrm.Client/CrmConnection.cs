// Replacement of Microsoft.Xrm.Client, which no registry here serves: the connection that
// CrmConnection.Parse reads from a "Key=Value;" connection string.
namespace Microsoft.Xrm.Client
{
    using System;
    using System.Data.Common;

    public class CrmConnection
    {
        public Uri ServiceUri { get; private set; }
        public string UserName { get; private set; }
        public string Password { get; private set; }

        /// <summary>Reads Server, Username and Password; other keys (DeviceID, DevicePassword) are accepted and unused.</summary>
        public static CrmConnection Parse(string connectionString)
        {
            var values = new DbConnectionStringBuilder { ConnectionString = connectionString };
            return new CrmConnection
            {
                ServiceUri = new Uri((string)values["Server"]),
                UserName = (string)values["Username"],
                Password = (string)values["Password"]
            };
        }
    }
}
