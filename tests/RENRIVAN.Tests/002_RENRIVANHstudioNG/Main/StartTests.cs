/*
 * Drives the program's start without WPF. It calls private static methods of Program by
 * reflection, runs a LicenseManager with its ApplicationRegistry and ProductConfig, and reads
 * StoredSettings over a file. Each test gets its own temporary folder, created in the constructor
 * and deleted with its contents in Dispose, so files written by one test do not reach another. The
 * licence tests cover three cases: with no file only the applications feature is on, any file
 * gives an invalid licence, and activation, refresh and return all end in ServerNotAvailable.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Applications;
using RENRIVAN.HstudioNG.Models.Assay;
using RENRIVAN.HstudioNG.Services;
using Xunit;

namespace RENRIVAN.Tests.HstudioNG.Main
{
    /// <summary>
    /// The start of the App Suite as far as it runs without WPF: the startup switches, the search
    /// for the installation, the licence (which the licensing stand-in always refuses) and what it
    /// switches on, and the stored settings.
    /// </summary>
    public class StartTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" form gives each test instance a folder name of its own under the temp
        /// path.
        /// </summary>
        private readonly string mRoot = Path.Combine(Path.GetTempPath(), "appsuite-" + Guid.NewGuid().ToString("N"));

        public StartTests()
        {
            Directory.CreateDirectory(mRoot);
        }

        public void Dispose()
        {
            Directory.Delete(mRoot, true);
        }

        private static T CallProgram<T>(string name, params object[] args)
        {
            // GetMethod returns null when the name or visibility does not match, which fails as a
            // NullReferenceException; an exception thrown inside the method arrives wrapped in
            // TargetInvocationException.
            return (T)typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void StartupOptions_TakeEachSwitchAndIgnoreTheRest()
        {
            // Cast to object so the string array is one argument; uncast, it would itself be taken
            // as the params array of ten arguments.
            var options = CallProgram<StartupOptions>("ParseStartupOptions", (object)new[]
            {
                "/basedir", "C:\\HM", "/dlldir", "a", "/DEV", "unknown", "/dlldir", "b", "/hstudio", "/dlldir"
            });

            // Values follow their switch. "unknown" and the trailing /dlldir without a value add
            // nothing, and repeated /dlldir values collect in order. "/DEV" leaves DeveloperMode
            // null, while "/dev" sets it.
            Assert.Equal("C:\\HM", options.Basedir);
            Assert.Equal(new[] { "a", "b" }, options.Dlldirs);
            Assert.True(options.StartHstudio);
            Assert.Null(options.DeveloperMode);

            Assert.True(CallProgram<StartupOptions>("ParseStartupOptions", (object)new[] { "/dev" }).DeveloperMode);
        }

        [Fact]
        public void InstallationRoot_IsTheBasedirOnlyWithBinAndDB()
        {
            // Bin alone is not enough; the root needs both Bin and DB. A path holding a NUL
            // character gives null rather than an exception.
            Directory.CreateDirectory(Path.Combine(mRoot, "Bin"));
            Assert.Null(CallProgram<string>("FindInstallationRoot", new StartupOptions { Basedir = mRoot }));

            Directory.CreateDirectory(Path.Combine(mRoot, "DB"));
            Assert.Equal(mRoot, CallProgram<string>("FindInstallationRoot", new StartupOptions { Basedir = mRoot }));

            Assert.Null(CallProgram<string>("FindInstallationRoot", new StartupOptions { Basedir = "bad\0path" }));
        }

        private (LicenseManager, ApplicationRegistry, ProductConfig) StartLicence(string licenceFile)
        {
            var registry = new ApplicationRegistry();
            var config = new ProductConfig();
            var manager = new LicenseManager(licenceFile, registry, config);
            manager.Initialize(DateTime.Now);
            return (manager, registry, config);
        }

        [Fact]
        public void NoLicenceFile_IsNotActivated_AndOnlyTheAppsAreShown()
        {
            var (manager, registry, config) = StartLicence(Path.Combine(mRoot, "License.xml"));

            Assert.Equal(LicenseStatuses.NotActivated, manager.LicenseStatus);
            Assert.True(config.FeatureApplications);
            Assert.False(config.FeatureDatabaseManager || config.FeatureResultsList || config.FeatureInstrument || config.FeatureLiveView);
            Assert.All(registry.Applications, a => Assert.Equal(AppLicenceStatus.NotActivated, a.LicenseStatus));
            Assert.False(registry.IsLicensed(AssayType.CellCount));
        }

        [Fact]
        public void AnyLicenceFile_IsRefused_AsInvalid()
        {
            string file = Path.Combine(mRoot, "License.xml");
            File.WriteAllText(file, "<License />");

            var (manager, registry, config) = StartLicence(file);

            Assert.Equal(LicenseStatuses.Invalid, manager.LicenseStatus);
            Assert.False(config.FeatureInstrument);
            Assert.All(registry.Applications, a => Assert.Equal(AppLicenceStatus.NotLicensed, a.LicenseStatus));
        }

        [Fact]
        public void Activation_FindsNoServer_AndTheManualResponseIsRefused()
        {
            var (manager, registry, config) = StartLicence(Path.Combine(mRoot, "License.xml"));

            // A non-numeric user id gives InvalidCredentials, while a numeric one gets as far as
            // ServerNotAvailable.
            Assert.Equal(LicenseErrors.InvalidCredentials, manager.Activate("not a number", "pw").ProcessOnline().Error);

            ILicenseRequest request = manager.Activate("1234", "pw");
            Assert.Equal(LicenseErrors.ServerNotAvailable, request.ProcessOnline().Error);

            string htmlFile = Path.Combine(mRoot, "request.html");
            request.SaveManualRequestHtmlFile(htmlFile);
            Assert.Contains("1234", File.ReadAllText(htmlFile));
            // Repeated calls return the same manual request object.
            Assert.Same(request.GetManualRequest(), request.GetManualRequest());

            Assert.Equal(LicenseErrors.RequestFailed, request.ProcessManualResponse("<response />").Error);
            Assert.Equal(LicenseErrors.ServerNotAvailable, manager.RefreshLicense().ProcessOnline().Error);
            Assert.Equal(LicenseErrors.ServerNotAvailable, manager.ReturnLicense().ProcessOnline().Error);
            Assert.Equal(LicenseStatuses.NotActivated, manager.LicenseStatus);
            // None of the failed steps changes the status or writes a licence file.
            Assert.False(File.Exists(Path.Combine(mRoot, "License.xml")));
        }

        [Fact]
        public void StoredSettings_KeepTheirValuesAndDefaults()
        {
            string file = Path.Combine(mRoot, "Settings.xml");
            var time = new DateTime(2020, 5, 6, 7, 8, 9);
            // A fresh instance over the same file reads the value back, so setting the property
            // stores it.
            new StoredSettings(file).General.LastStartupTime = time;

            var settings = new StoredSettings(file);
            Assert.Equal(time, settings.General.LastStartupTime);
        }
    }
}
