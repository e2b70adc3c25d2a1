// Stand-in for the cloud service the program uploads its power model to: hosts the GreenUpCloudSvc
// contract over basic HTTP on this machine, hands out a new machine ID for each request, and stores
// each upload, all its fields, as an XML file in the uploads folder.
//   usage: mono CloudService.exe [address, default http://127.0.0.1:8733/GreenUpCloudSvc] [uploads folder]
using System;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using SqlAzureClient.GreenUpCloudSvc;

namespace CloudService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class CloudService : IGreenUpCloudSvc
    {
        readonly string folder;
        int uploads;

        CloudService(string folder)
        {
            this.folder = folder;
        }

        public string AssignMachineID()
        {
            return Guid.NewGuid().ToString();
        }

        public string UploadMachineInfo(MachineInfo machineInfo)
        {
            int number = Interlocked.Increment(ref uploads);
            string file = Path.Combine(folder, "upload" + number + "-" + machineInfo.HostName + ".xml");
            using (XmlWriter writer = XmlWriter.Create(file, new XmlWriterSettings { Indent = true }))
                new DataContractSerializer(typeof(MachineInfo)).WriteObject(writer, machineInfo);
            Console.WriteLine("Stored " + file);
            return "Upload " + number + " stored for machine " + machineInfo.HostName + "\r\n";
        }

        static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "http://127.0.0.1:8733/GreenUpCloudSvc";
            string folder = Path.GetFullPath(args.Length > 1 ? args[1] : "uploads");
            Directory.CreateDirectory(folder);
            ServiceHost host = new ServiceHost(new CloudService(folder));
            host.AddServiceEndpoint(typeof(IGreenUpCloudSvc), new BasicHttpBinding(), address);
            host.Open();
            Console.WriteLine("Cloud service stand-in on " + address + ", uploads in " + folder);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
