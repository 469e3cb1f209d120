using System;
using System.Data;

using AnvizT50SDKWrapper;

namespace Example
{
    /// <summary>
    /// Connects to a terminal, prints its system info, adds a user, lists the users and the records
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string ip = args.Length > 0 ? args[0] : "127.0.0.1";
            AnvizT50Wrapper wrapper = new AnvizT50Wrapper("1");
            wrapper.OnError += (sender, message, exception) => Console.WriteLine("error: " + message);

            wrapper.ConnectNetwork(ip);
            Console.WriteLine("system info: " + string.Join(" ", wrapper.GetSystemInfo() ?? new string[0]));
            wrapper.AddModifyUserInfo("1001", "Ana", "1234", AnvizT50Wrapper.AccessTypes.AllowAccess, AnvizT50Wrapper.WiegandTypes.FixedWiegand);
            Print("users", wrapper.GetAllUserInfo());
            Print("records", wrapper.GetAllRecords());
            wrapper.DisconnectNetwork();
        }

        private static void Print(string title, DataTable table)
        {
            Console.WriteLine(title + ":");
            foreach (DataRow row in table.Rows)
            {
                // The cells of each row are joined with spaces, in the order of the table's
                // columns.
                Console.WriteLine("  " + string.Join(" ", row.ItemArray));
            }
        }
    }
}
