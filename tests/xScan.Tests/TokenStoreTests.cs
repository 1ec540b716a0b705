using System;
using System.Reflection;
using Xunit;

namespace xScan.Tests
{
    [Collection("ApiToken")]
    public class TokenStoreTests
    {
        [Fact]
        public void ApiTokenIsReadBackFromTheCredentialStore()
        {
            string token = Guid.NewGuid().ToString();
            CloudServiceManager.ApiToken = SecureStringHelper.CreateSecureString(token);
            // Drop the cached value so that ExternalApiToken has to load the shared target from the store.
            typeof(CloudServiceManager).GetField("_externalApiToken", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Assert.Equal(token, SecureStringHelper.CreateString(CloudServiceManager.ExternalApiToken));
        }
    }
}
