using System.IO;
using IXVEVO.SmartHealth;
using Xunit;
using zalleria.Tests.Support;

namespace zalleria.Tests.SmartHealth
{
    /// <summary>
    /// The self-update that custom command 211 runs on an installed service.
    /// </summary>
    public class UpdateManagerTests
    {
        [Fact]
        public void ServedBinaryIsNewerOnlyWithAHigherVersionAndReplacesTheRunningOne()
        {
            var zalleria = typeof(UpdateManager).Assembly.Location;
            using (var server = new LocalHttpServer { BodyBytes = File.ReadAllBytes(zalleria) })
            {
                Assert.False(UpdateManager.CheckForUpdate(server.Url + "zalleria.exe"));

                // log4net's assembly version, 2.0.12, is above zalleria's 1.0.0.0.
                server.BodyBytes = File.ReadAllBytes(typeof(log4net.LogManager).Assembly.Location);
                Assert.True(UpdateManager.CheckForUpdate(server.Url + "zalleria.exe"));

                // The same binary is served, so the test's copy stays as it was.
                server.BodyBytes = File.ReadAllBytes(zalleria);
                Assert.True(UpdateManager.UpdateSmarthHealthService(server.Url + "zalleria.exe"));
                Assert.Equal(server.BodyBytes, File.ReadAllBytes(zalleria + ".old"));
                Assert.Equal(server.BodyBytes, File.ReadAllBytes(zalleria));
            }
        }
    }
}
