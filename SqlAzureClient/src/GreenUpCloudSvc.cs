using System;
using System.Runtime.Serialization;
using System.ServiceModel;

// The cloud service's reference, laid out as a service reference is: its data contract, its
// service contract and the WCF client, whose endpoint comes from the program's configuration.
namespace SqlAzureClient.GreenUpCloudSvc
{
    [DataContract(Name = "MachineInfo", Namespace = "http://schemas.datacontract.org/2004/07/GreenUpCloudSvc")]
    public partial class MachineInfo
    {
        [DataMember] public DateTimeOffset DBTimeStamp { get; set; }
        [DataMember] public DateTimeOffset TimeStamp { get; set; }
        [DataMember] public string HostName { get; set; }
        [DataMember] public string Arch { get; set; }
        [DataMember] public string SP { get; set; }
        [DataMember] public string BiosVer { get; set; }
        [DataMember] public ulong MemSize { get; set; }
        [DataMember] public string WinVer { get; set; }
        [DataMember] public string PrimaryUser { get; set; }
        [DataMember] public string CaliberatedModel { get; set; }
    }

    [ServiceContract(Namespace = "http://tempuri.org/", ConfigurationName = "GreenUpCloudSvc.IGreenUpCloudSvc")]
    public interface IGreenUpCloudSvc
    {
        /// <summary>A new machine ID.</summary>
        [OperationContract]
        string AssignMachineID();

        /// <summary>Stores the machine's information and model; answers with a status text.</summary>
        [OperationContract]
        string UploadMachineInfo(MachineInfo machineInfo);
    }

    public partial class GreenUpCloudSvcClient : ClientBase<IGreenUpCloudSvc>, IGreenUpCloudSvc
    {
        public string AssignMachineID()
        {
            return Channel.AssignMachineID();
        }

        public string UploadMachineInfo(MachineInfo machineInfo)
        {
            return Channel.UploadMachineInfo(machineInfo);
        }
    }
}
