/*
 * Checks over HTTP that the service answers its liveness routes, echoes a posted string back as a
 * JSON string, and refuses a wrong app key with 404 before it looks at the device key.
 */
using Xunit;

namespace MobileServices.Tests
{
    public class HostTests
    {
        [Fact]
        public void LivenessRoutesAnswer()
        {
            Assert.Equal("Testing", Service.Get("Test"));
            Assert.Equal("Hello", Service.Get("api/Mobile/Test"));
        }

        [Fact]
        public void ConventionRouteEchoesPostedString()
        {
            Assert.Equal("\"hi\"", Service.PostString("api/Mobile", "hi"));
        }

        [Fact]
        public void LoginChecksAppKeyThenDeviceKey()
        {
            Result wrongKey = Service.Post("Login", new { App_Key = "wrong", Device_Key = "device", Email = "1", Pass = "x" });
            Assert.Equal(404, wrongKey.Status);
            Assert.Equal("App Key Mismatched", wrongKey.Message);

            // With the right app key, an empty device key gives 403 rather than the 404 of a key
            // mismatch.
            Result noDevice = Service.Post("Login", new { App_Key = Service.AppKey, Device_Key = "", Email = "1", Pass = "x" });
            Assert.Equal(403, noDevice.Status);
        }

        [Fact]
        public void VerifyAccountRefusesWrongAppKey()
        {
            Result result = Service.Post("GetZone", new { App_Key = "wrong", UserId = "1", Token = "t" });
            Assert.Equal(404, result.Status);
            Assert.Equal("App Key Mismatched", result.Message);
        }
    }
}
