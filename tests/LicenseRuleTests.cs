/*
 * Tests the licence service against a clock the test controls through the now field, with state
 * and marker folders kept apart per service name under one temporary folder. Service builds a new
 * instance on each call, so a later instance reads what earlier ones wrote to disk. The cases
 * cover the trial countdown, a clock moved backwards, trial records that are missing or do not
 * match, the order of the licence import checks, and how an installed licence survives a refused
 * or damaged import.
 */
using System;
using System.IO;
using Xunit;

namespace SqlDebugger.Poc.Extension.Tests
{
    public class LicenseRuleTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sqlwire-license-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Mutable so a test can move time: the lambda passed to the service reads this field on
        /// each call.
        /// </summary>
        private DateTime now = new DateTime(2026, 1, 10, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The name selects separate state and marker folders, so "a" and "b" act as two
        /// independent installs.
        /// </summary>
        private ProductLicenseService Service(string name = "a")
            => new ProductLicenseService(Path.Combine(folder, name, "state"), Path.Combine(folder, name, "marker"), () => now, TestWorkbench.PublicKey);

        public void Dispose()
        {
            // IOException is ignored so a file still in use does not fail the test.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        [Fact]
        public void TrialCountsDaysThenHoursAndEndsAfterThreeDays()
        {
            var service = Service();
            Assert.Equal("3 trial days remaining", service.GetStatus().message);
            // Two days and one hour use 49 of the trial's 72 hours, leaving 23; with less than a
            // day left, the message counts hours.
            now = now.AddDays(2).AddHours(1);
            var hours = service.GetStatus();
            Assert.Equal("23 trial hours remaining", hours.message);
            Assert.True(hours.canUse);
            // Another 23 hours reaches the full 72 hours, so the trial has ended and use is
            // refused.
            now = now.AddHours(23);
            var ended = service.GetStatus();
            Assert.False(ended.canUse);
            Assert.Equal("expired", ended.state);
            Assert.StartsWith("Your three-day SQLWire trial has ended.", ended.message);
        }

        [Fact]
        public void ClockSetBackMoreThanFiveMinutesExpiresTheTrial()
        {
            var service = Service();
            // The first call starts the trial, and the call an hour later records a later time.
            service.GetStatus();
            now = now.AddHours(1);
            service.GetStatus();
            // Four minutes back stays within the allowed skew; two more make six minutes behind
            // the latest time seen, which passes the five-minute limit.
            now = now.AddMinutes(-4);
            Assert.True(service.GetStatus().canUse);
            now = now.AddMinutes(-2);
            Assert.StartsWith("The system clock moved backwards", service.GetStatus().message);
        }

        [Fact]
        public void MissingOrMismatchedTrialRecordsExpireTheTrial()
        {
            Service("a").GetStatus();
            Service("b").GetStatus();
            // Copying b's marker over a's leaves a with a marker that does not match its own state
            // record.
            File.Copy(Path.Combine(folder, "b", "marker", "trial-marker.dat"), Path.Combine(folder, "a", "marker", "trial-marker.dat"), true);
            Assert.StartsWith("The local trial records do not match.", Service("a").GetStatus().message);

            // Deleting b's marker leaves its state without a marker, which is reported as
            // incomplete and ends use.
            File.Delete(Path.Combine(folder, "b", "marker", "trial-marker.dat"));
            var incomplete = Service("b").GetStatus();
            Assert.False(incomplete.canUse);
            Assert.StartsWith("The local trial record is incomplete.", incomplete.message);
        }

        [Fact]
        public void LicenceChecksRefuseInOrderWithTheirOwnMessages()
        {
            var service = Service();
            // Each licence passes every check before the one it targets, so the messages prove the
            // order: signature, readability, product, licence type, version, then installation
            // count. Editing Customer after signing breaks the signature.
            Assert.Equal("The licence signature is invalid. The file may be incomplete or altered.",
                Assert.Throws<ProductLicenseException>(() => service.Import(TestWorkbench.SignedLicense().Replace("Customer=Test", "Customer=Other"))).Message);
            Assert.Equal("This is not a readable SQLWire licence.", Assert.Throws<ProductLicenseException>(() => service.Import("Id=1")).Message);
            Assert.Equal("This licence was issued for a different product.",
                Assert.Throws<ProductLicenseException>(() => service.Import(TestWorkbench.SignedLicense("Other", "Trial", "0", 0))).Message);
            Assert.Equal("This build requires a perpetual SQLWire licence.",
                Assert.Throws<ProductLicenseException>(() => service.Import(TestWorkbench.SignedLicense("SQLWire", "Trial", "0", 0))).Message);
            Assert.Equal("This licence does not cover SQLWire version 1.",
                Assert.Throws<ProductLicenseException>(() => service.Import(TestWorkbench.SignedLicense("SQLWire", "Perpetual", "0", 0))).Message);
            Assert.Equal("The licence does not permit any installations.",
                Assert.Throws<ProductLicenseException>(() => service.Import(TestWorkbench.SignedLicense("SQLWire", "Perpetual", "2", 0))).Message);
            // None of the refused imports changed anything, so the status is still trial.
            Assert.Equal("trial", service.GetStatus().state);
        }

        [Fact]
        public void RefusedImportKeepsTheInstalledLicenceAndADamagedOneFallsBackToTheTrial()
        {
            var service = Service();
            // A valid licence installs; the later import with quantity 0 is refused and leaves
            // that licence and its two computers in place.
            Assert.Equal("licensed", service.Import(TestWorkbench.SignedLicense()).state);
            Assert.Throws<ProductLicenseException>(() => service.Import(TestWorkbench.SignedLicense(quantity: 0)));
            var kept = service.GetStatus();
            Assert.Equal("licensed", kept.state);
            Assert.Equal(2, kept.licensedComputers);

            // Overwriting the licence file with unreadable text makes the status fall back to
            // trial rather than fail.
            File.WriteAllText(Path.Combine(folder, "a", "state", "sqlwire.license"), "damaged");
            Assert.Equal("trial", service.GetStatus().state);
        }
    }
}
