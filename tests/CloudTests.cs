/*
 * Checks the AzureDB client against the service that Stubs.CloudService runs while its using block
 * is open, which stores each upload as an XML file in the given folder. It also checks that both
 * calls throw when no service is running.
 */
using System;
using System.IO;
using SqlAzureClient;
using CloudMachineInfo = SqlAzureClient.GreenUpCloudSvc.MachineInfo;
using Xunit;

namespace Tests
{
    public class CloudTests
    {
        [Fact]
        public void AssignsAnIdAndStoresTheUploadWithItsFields()
        {
            string folder = Stubs.TempDir();
            AzureDB azureDB = new AzureDB();
            string id;
            using (Stubs.CloudService(folder))
            {
                id = azureDB.AssignMachineID();
                // Each call must yield a new ID, and Upload's reply must contain the ID that was
                // uploaded.
                Assert.NotEqual(id, azureDB.AssignMachineID());
                Assert.Contains(id, azureDB.Upload(new CloudMachineInfo
                {
                    HostName = id, MemSize = 8589934592, PrimaryUser = "Notebook 13", CaliberatedModel = "<PowerModel />"
                }));
            }
            // The first upload is stored as upload1-*.xml; the model text inside it must appear
            // XML-escaped as element text.
            string stored = File.ReadAllText(Directory.GetFiles(folder, "upload1-*.xml")[0]);
            Assert.Contains("<HostName>" + id + "</HostName>", stored);
            Assert.Contains("<MemSize>8589934592</MemSize>", stored);
            Assert.Contains("<PrimaryUser>Notebook 13</PrimaryUser>", stored);
            Assert.Contains("<CaliberatedModel>&lt;PowerModel /&gt;</CaliberatedModel>", stored);
        }

        [Fact]
        public void CallsThrowWithTheServiceDown()
        {
            AzureDB azureDB = new AzureDB();
            // Outside the CloudService block nothing answers, so both calls are expected to throw.
            Assert.ThrowsAny<Exception>(() => azureDB.AssignMachineID());
            Assert.ThrowsAny<Exception>(() => azureDB.Upload(new CloudMachineInfo { HostName = "x" }));
        }
    }
}
