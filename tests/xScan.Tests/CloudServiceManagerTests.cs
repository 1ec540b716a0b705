/*
 * Tests CloudServiceManager's HTTP calls against the local cloud service host. CloudServiceFixture
 * starts that host once per test class on a free loopback port and points the ApiUrl setting at
 * it. It then logs in and stores the token as the static API token. Each test calls a manager
 * method and checks the result against the host's data.json. Dispose stops the host and deletes
 * its data folder.
 */
using CloudService;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using xScan.Properties;
using Xunit;

namespace xScan.Tests
{
    /// <summary>
    /// Starts the cloud service stand-in once on a free loopback port, points ApiUrl at it and logs in.
    /// </summary>
    public class CloudServiceFixture : IDisposable
    {
        public readonly string Token;
        private readonly CloudServiceHost host;
        /// <summary>
        /// A new folder for each fixture, so the tokens.json and uploads of earlier runs do not
        /// carry over.
        /// </summary>
        private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "xscan-cloud-" + Guid.NewGuid().ToString("N"));

        public CloudServiceFixture()
        {
            // Port 0 lets the system choose a free port. The probe is stopped again so the host
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            host = CloudServiceHost.Start(url, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"), dataFolder);
            // Settings.Default belongs to the whole process, so every manager call in these tests
            // goes to this host.
            Settings.Default.ApiUrl = url;
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // The host's login answer puts the token at the top level, next to state.
                Token = (string)JObject.Parse(client.UploadString(url + "auth/GetToken", "{\"data\":{\"username\":\"anna@example.com\",\"password\":\"geheim\"}}"))["token"];
            }
            CloudServiceManager.ApiToken = SecureStringHelper.CreateSecureString(Token);
        }

        public void Dispose()
        {
            host.Stop();
            if (Directory.Exists(dataFolder))
                Directory.Delete(dataFolder, true);
        }
    }

    /// <summary>
    /// xUnit does not run tests of one collection in parallel, so classes in this collection do not
    /// swap the static token or ApiUrl during a test.
    /// </summary>
    [Collection("ApiToken")]
    public class CloudServiceManagerTests : IClassFixture<CloudServiceFixture>
    {
        private readonly CloudServiceFixture cloud;

        public CloudServiceManagerTests(CloudServiceFixture cloud)
        {
            this.cloud = cloud;
        }

        [Fact]
        public async Task GetFolderListGivesTheTreeOfTheOwnRoom()
        {
            var folders = await CloudServiceManager.GetFolderList(cloud.Token);

            Assert.Equal(new[] { "F-100", "F-199" }, folders.Select(f => f.id));
            Assert.Equal(0, folders[0].typeId);
            Assert.Contains(folders[0].folder, f => f.id == "F-102" && f.isReadOnly);
            // The host removes archive folders (typeId 27) unless showArchiveFolders=true is sent.
            // This entry therefore shows that the manager asks for them.
            Assert.Contains(folders[0].folder, f => f.typeId == 27);
            // Checks that nested folder arrays are read down to a grandchild.
            Assert.Equal("F-104", folders[0].folder[0].folder[0].id);
        }

        [Fact]
        public async Task GetFolderInfoGivesOwnFolderAndReadOnlyStandInForForeignOne()
        {
            var own = await CloudServiceManager.GetFolderInfo(cloud.Token, "F-101");
            var foreign = await CloudServiceManager.GetFolderInfo(cloud.Token, "F-201");

            Assert.Equal("Rechnungen", own.name);
            Assert.False(own.isReadOnly);
            // The host answers a folder outside the token's room with an error. The manager turns
            // that into an object with no id that is marked read-only, not null, so UploadExecute
            // reports such a folder as not writable.
            Assert.Null(foreign.id);
            Assert.True(foreign.isReadOnly);
        }

        [Fact]
        public async Task GetContactListGivesMailAndFaxContacts()
        {
            var contacts = await CloudServiceManager.GetContactList(cloud.Token);

            // A contact with only mail or only fax has null in the other field.
            Assert.Equal(4, contacts.Count);
            Assert.Contains(contacts, c => c.Name == "Max Mustermann" && c.Email == "max@example.com" && c.Fax == null);
            Assert.Contains(contacts, c => c.Name == "Steuerbüro Klein" && c.Fax == "+49 30 1234567" && c.Email == null);
        }

        [Fact]
        public async Task GetRoomListGivesTheUsersRooms()
        {
            var rooms = await CloudServiceManager.GetRoomList();

            // Called without a token argument. The order follows the rooms in data.json.
            Assert.Equal(new[] { "Mein Konto", "Team Buchhaltung" }, rooms.Select(r => r.name));
            Assert.Equal("R-2", rooms[1].id);
        }

        [Fact]
        public async Task GetScanClientLatestVersionGivesTheServersVersion()
        {
            Assert.Equal("1.1.0", await CloudServiceManager.GetScanClientLatestVersion());
        }

        [Fact]
        public async Task GetCustomerDetailsSavesTheEmailAddress()
        {
            // Cleared first, so the assertion shows that the call stores the address from the
            // host's Email.Address field.
            Settings.Default.EmailAddress = "";

            var customer = await CloudServiceManager.GetCustomerDetails();

            Assert.Equal("Berger", customer.LastName);
            Assert.Equal("anna@example.com", Settings.Default.EmailAddress);
            Assert.Equal("Anna Berger", Settings.Default.DisplayName);
        }

        [Fact]
        public async Task UnknownTokenIsAnsweredByNull()
        {
            // The host answers an unknown token with 401. The manager returns null instead of
            // throwing.
            Assert.Null(await CloudServiceManager.GetFolderList("nonsense"));
        }
    }
}
