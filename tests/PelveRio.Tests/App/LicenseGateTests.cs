/*
 * Runs the licence gate against a refusing licence server, which it reaches through the
 * LicenseChecker.ServerSetting environment variable. The three tests differ only in which
 * credentials are saved first. RunCheck is the step under test. Afterwards, IsChecked,
 * IsActivated, the saved credentials and the server's count of checks show what it did.
 */
using System;
using LicenseServerStandIn;
using PelveRio.Core.Infrastructure;
using Xunit;

namespace PelveRio.Tests.App
{
    /// <summary>
    /// The licence gate against the refusing licence-server stand-in on 127.0.0.1. The gate is
    /// never opened: each case ends locked.
    /// </summary>
    [Collection("Pilot")]
    public class LicenseGateTests
    {
        [Fact]
        public void NoSavedKey_LocksWithoutAskingTheServer()
        {
            using (var server = new RefusingLicenseServer())
            {
                // Points the checker at this server's URL; the variable is process-wide and stays
                // set after this test ends.
                Environment.SetEnvironmentVariable(LicenseChecker.ServerSetting, server.Url);
                LicenseManager.ClearCredentials();

                LicenseGate.RunCheck();

                Assert.True(LicenseGate.IsChecked);
                Assert.False(LicenseGate.IsActivated);
                // Zero checks shows that, with no saved key, the gate locks before it makes any
                // request.
                Assert.Equal(0, server.Checks);
            }
        }

        [Fact]
        public void RefusedKey_LocksAndClearsCredentials()
        {
            using (var server = new RefusingLicenseServer())
            {
                Environment.SetEnvironmentVariable(LicenseChecker.ServerSetting, server.Url);
                LicenseManager.SaveCredentials("someone", "NOT-A-REAL-KEY");

                LicenseGate.RunCheck();

                Assert.True(server.Checks >= 1);
                Assert.False(LicenseGate.IsActivated);
                // A refusal clears both the saved key and the saved user name.
                Assert.Null(LicenseManager.GetSavedKey());
                Assert.Null(LicenseManager.GetSavedUser());
            }
        }

        [Fact]
        public void UnreachableServer_LocksWithoutGraceButKeepsCredentials()
        {
            // No server address set: the check is Unreachable, and with no recent good check
            // (check.dat) there is no offline grace.
            Environment.SetEnvironmentVariable(LicenseChecker.ServerSetting, null);
            LicenseManager.ClearCredentials();
            LicenseManager.SaveCredentials("someone", "NOT-A-REAL-KEY");
            try
            {
                LicenseGate.RunCheck();
                Assert.False(LicenseGate.IsActivated);
                // An unreachable server locks the gate, but unlike a refusal it leaves the
                // credentials saved; the finally block clears them so later tests start with none.
                Assert.NotNull(LicenseManager.GetSavedKey());
            }
            finally { LicenseManager.ClearCredentials(); }
        }
    }
}
