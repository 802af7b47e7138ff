/*
 * Writes a registry value through ICache and reads it back. A missing value, or an argument that
 * is not a RegistryObject, reads as null, and a write to an unknown hive returns without throwing.
 */
using IXVEVO.SmartHealth.Cache;
using Xunit;
using zalleria.Tests.Support;

namespace zalleria.Tests.SmartHealth
{
    [Collection("registry")]
    public class RegistryCacheTests
    {
        public RegistryCacheTests()
        {
            TestMachine.Use();
        }

        [Fact]
        public void WrittenValueIsReadBackAndFailuresGiveNull()
        {
            ICache cache = new RegistryCache();
            var entry = new RegistryObject { KeyName = TestMachine.SmartHealthKey + @"\Cache", ValueName = "LastQuery", Value = "2026-12-13" };

            cache.WriteToCache(entry);

            Assert.Equal("2026-12-13", cache.ReadFromCache(new RegistryObject { KeyName = entry.KeyName, ValueName = "LastQuery" }));
            Assert.Null(cache.ReadFromCache(new RegistryObject { KeyName = entry.KeyName, ValueName = "Missing" }));
            Assert.Null(cache.ReadFromCache("not a registry object"));
            // There is no assertion; the test passes as long as this write does not throw.
            cache.WriteToCache(new RegistryObject { KeyName = @"HKEY_NOWHERE\Cache", ValueName = "LastQuery", Value = "x" });
        }
    }
}
