// Stand-in for a Dynamics CRM organization, which can't be had here:
// dotnet run --project stubs/CrmServer -- <organization URL> <organization file>
namespace CrmServer
{
    using System;
    using System.Threading;

    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: CrmServer <organization URL, such as http://127.0.0.1:5555/Contoso/> <organization file>");
                Environment.Exit(2);
            }
            new OrganizationServer(args[0], args[1]).Start();
            Console.WriteLine("Organization listening on " + args[0] + " (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
