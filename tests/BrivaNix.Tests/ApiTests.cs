/*
 * Drives ValriRaApi directly, not through the command line, and checks both its return values and
 * what the stub device file holds afterwards.
 */
using System;
using System.Text.Json.Nodes;
using Xunit;

namespace BrivaNix.Tests
{
    /// <summary>
    /// What a caller does with ValriRaApi itself.
    /// </summary>
    public class ApiTests : DeviceTest
    {
        [Fact]
        public void reconnectRepeatsTheStoredSettings()
        {
            JsonNode device = JsonNode.Parse(DEVICE);
            device["CommKey"] = 1234;
            writeDevice(device, "127.0.0.1_4371.json");

            ValriRaApi api = new ValriRaApi();
            // The device file for port 4371 opens only with key 1234, so deviceReconnect can
            // succeed only by reusing the address, port, key and type given here.
            Assert.True(api.deviceConnect("127.0.0.1", 4371, 1234, ValriRaApi.TYPE_BW));
            Assert.True(api.deviceReconnect());
            Assert.Equal("9", api.deviceGetFingerprintVersion());
            Assert.True(api.userRead("2"));
            Assert.Equal("Ben", api.userInfo.userName);
        }

        [Fact]
        public void refreshUsersWhileConnected()
        {
            ValriRaApi api = new ValriRaApi();
            Assert.True(api.deviceConnect("127.0.0.1"));
            Assert.True(api.deviceRefreshUsers());
        }

        [Theory]
        [InlineData(ValriRaApi.TYPE_BIOFACE)]
        [InlineData(ValriRaApi.TYPE_BW)]
        public void writeFingerprintsSetsAllTenSlots(int type)
        {
            ValriRaApi api = new ValriRaApi();
            Assert.True(api.deviceConnect("127.0.0.1", type: type));
            api.userInfo.fingerprints[2] = "fp2";
            api.userInfo.fingerprints[9] = "fp9";
            Assert.True(api.userWriteFingerprints("1"));
            // User 1 had a template in slot 0 before this test, so the expected JSON shows that
            // slots left empty are removed rather than stored as empty strings.
            Assert.Equal("{\"2\":\"fp2\",\"9\":\"fp9\"}", user("1")["Fingerprints"].ToJsonString());

            // There is no user 9, so writing its slots fails and the call returns false.
            Assert.False(api.userWriteFingerprints("9"));
        }
    }
}
