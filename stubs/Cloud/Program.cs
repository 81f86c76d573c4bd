// Stand-in for the cloud side: starts the migration service and the transfer server with the
// settings of cloud.json (or the file given), then reads console commands from standard input.
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace Cloud
{
    static class Program
    {
        static void Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cloud.json");
            Settings settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(file));
            CloudService service = new CloudService(settings);
            service.Start();
            Console.WriteLine("migration service on http://{0}:{1}, transfer server on {0}:{2}, images in {3}",
                settings.address, settings.http_port, settings.transfer_port, Path.GetFullPath(settings.folder));
            Console.WriteLine("commands: list | create SOURCE [DISK=BYTES ...] | pause TASK | start TASK | retry TASK | delete TASK");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine(service.Execute(line));
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
