/*
 * Builds a SiteServer and prints its Url and DataFolder, then loads server.Url plus the first
 * argument, which must be given, into the simulated Window. It then passes each console line to
 * Window.Do until input ends, printing any non-empty output, or an exception's message before
 * carrying on.
 */
using System;
using System.Html;

namespace ZensaRio.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            SiteServer server = new SiteServer();
            Console.WriteLine("site: " + server.Url);
            Console.WriteLine("data: " + server.DataFolder);
            Window.Load(server.Url + args[0]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    string output = Window.Do(line);
                    if (output.Length > 0) Console.WriteLine(output);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
        }
    }
}
