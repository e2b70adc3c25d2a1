using System;
using SqlAzureClient.GreenUpCloudSvc;

namespace SqlAzureClient
{
    /// <summary>
    /// The cloud database of calibrated machines, reached through the GreenUpCloudSvc client; a
    /// failed call throws.
    /// </summary>
    public class AzureDB
    {
        public string AssignMachineID()
        {
            return Call(client => client.AssignMachineID());
        }

        /// <summary>Uploads a record the service takes (a MachineInfo); returns the service's answer.</summary>
        public string Upload<T>(T record)
        {
            MachineInfo machineInfo = record as MachineInfo;
            if (machineInfo == null)
                throw new ArgumentException("The cloud service takes no " + typeof(T).Name);
            return Call(client => client.UploadMachineInfo(machineInfo));
        }

        static string Call(Func<GreenUpCloudSvcClient, string> call)
        {
            GreenUpCloudSvcClient client = new GreenUpCloudSvcClient();
            try
            {
                string answer = call(client);
                client.Close();
                return answer;
            }
            catch
            {
                client.Abort();
                throw;
            }
        }
    }
}
