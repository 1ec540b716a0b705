/*
 * Stores fresh random tokens through both setters, clears the private static caches by reflection,
 * then reads both back. The getters must therefore reload each value, and two different values
 * show the two stores are not confused.
 */
using System;
using System.Reflection;
using Xunit;

namespace xScan.Tests
{
    /// <summary>
    /// The xUnit collection stops this class running in parallel with others in it that change
    /// these static tokens.
    /// </summary>
    [Collection("ApiToken")]
    public class TokenStoreTests
    {
        [Fact]
        public void ApiTokenAndExternalApiTokenAreReadBackFromTheirOwnCredentialTargets()
        {
            // New GUIDs each run keep a value left from an earlier run from passing the test.
            string token = Guid.NewGuid().ToString();
            string roomToken = Guid.NewGuid().ToString();
            CloudServiceManager.ApiToken = SecureStringHelper.CreateSecureString(token);
            CloudServiceManager.ExternalApiToken = SecureStringHelper.CreateSecureString(roomToken);
            // Drop the cached values, as a restart does, so that both are loaded from the store.
            typeof(CloudServiceManager).GetField("_apiToken", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(CloudServiceManager).GetField("_externalApiToken", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Assert.Equal(token, SecureStringHelper.CreateString(CloudServiceManager.ApiToken));
            Assert.Equal(roomToken, SecureStringHelper.CreateString(CloudServiceManager.ExternalApiToken));
        }
    }
}
