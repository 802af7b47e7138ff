/*
 * Writes consent through ConsentManager.SetConsent, then reads it back both as raw registry values
 * and through the manager's own queries. The registry is reset before and after each test, so
 * every test starts with no consent record.
 */
using System;
using System.Collections.Generic;
using IXVEVO.SmartHealth.Consent;
using IXVEVO.SmartHealth.CustomExceptions;
using IXVEVO.SmartHealthLib;
using IXVEVO.SmartHealthLib.Enums;
using Microsoft.Win32;
using Xunit;
using zalleria.Tests.Support;

namespace zalleria.Tests.SmartHealth
{
    [Collection("registry")]
    public class ConsentManagerTests : IDisposable
    {
        public ConsentManagerTests()
        {
            TestMachine.Use();
            TestMachine.Reset();
        }

        public void Dispose()
        {
            TestMachine.Reset();
        }

        [Fact]
        public void SetConsentWritesTheFlagsThatTheReadsFind()
        {
            // With no consent record yet, operation is refused.
            Assert.Equal(ConsentStatus.ConsentRejected, new ConsentManager().IsAllowedToOperate());

            // The second argument is left at its default, which writes Managed = "True"; passing
            // false (below) writes no Managed value.
            ConsentManager.SetConsent(new List<ConsentFlagEnum> { ConsentFlagEnum.AllowSupport, ConsentFlagEnum.AllowTPEntitlements });

            Assert.Equal("True", Registry.GetValue(TestMachine.ConsentKey, "Managed", null));
            Assert.Equal("Accepted", Registry.GetValue(TestMachine.ConsentKey, "AllowSupport", null));
            // AllowTPEntitlements is stored under the value name AllowTechpulseEntitlementChecks,
            // as "True" rather than "Accepted".
            Assert.Equal("True", Registry.GetValue(TestMachine.ConsentKey, "AllowTechpulseEntitlementChecks", null));
            Assert.True(ConsentManager.IsConsentFlagSet(ConsentFlagEnum.AllowSupport));
            Assert.False(ConsentManager.IsConsentFlagSet(ConsentFlagEnum.AllowMarketing));
            Assert.Equal("Smart Health Installer", new ConsentManager().GetConsentSource());
            Assert.Equal(ConsentStatus.ConsentProvided, new ConsentManager().IsAllowedToOperate());
            // EntitlementFlags reports "True" for BIOSSmartSupportStatus after this write.
            Assert.Equal("True", new EntitlementFlags().BIOSSmartSupportStatus);
        }

        [Fact]
        public void OnlyTheEntitlementFlagStillAllowsOperation()
        {
            ConsentManager.SetConsent(new List<ConsentFlagEnum> { ConsentFlagEnum.AllowTPEntitlements }, false);

            Assert.Null(Registry.GetValue(TestMachine.ConsentKey, "Managed", null));
            // The entitlement flag alone does not count as consent provided, yet
            // IsAllowedToOperate still returns ConsentProvided.
            Assert.False(new ConsentManager().IsConsentProvided());
            Assert.Equal(ConsentStatus.ConsentProvided, new ConsentManager().IsAllowedToOperate());
        }

        [Fact]
        public void EmptyConsentListIsRefusedBeforeAnyWrite()
        {
            // An empty list throws before anything is written, so Managed stays absent.
            Assert.Throws<SetConsentException>(() => ConsentManager.SetConsent(new List<ConsentFlagEnum>()));
            Assert.Null(Registry.GetValue(TestMachine.ConsentKey, "Managed", null));
        }
    }
}
