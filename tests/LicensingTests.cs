using System;
using System.IO;
using System.Threading.Tasks;
using LicenseServerStandIn;
using Solletro.Licensing;
using Xunit;

namespace ViewRanger.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own empty folder.
        /// </summary>
        private readonly string _storage = TestSupport.NewTempDirectory();

        private string LicenseFile => Path.Combine(_storage, "license.dat");

        private SolletroLicenseManager NewManager(string apiBaseUrl = null) => new SolletroLicenseManager(new SolletroLicenseManagerOptions
        {
            AccountId = "account",
            ProductId = "product",
            ProductDisplayName = "Product",
            ApiBaseUrl = apiBaseUrl ?? "http://127.0.0.1:1/v1",
            StorageDirectoryPath = _storage
        });

        [Fact]
        public void WithNoStoredLicenseTheManagerIsFree()
        {
            using (SolletroLicenseManager manager = NewManager())
            {
                Assert.False(manager.IsPro);
                Assert.Equal(LicenseType.Free, manager.CurrentLicenseInfo.LicenseType);
                Assert.Equal(LicenseType.Free, manager.CurrentEntitlements.Tier);
            }
        }

        [Fact]
        public async Task ActivationThroughTheLicenseServerIsRefusedAndStoresNothing()
        {
            using (LicenseServer server = new LicenseServer(TestSupport.FreePort()))
            using (SolletroLicenseManager manager = NewManager(server.ApiBaseUrl))
            {
                LicenseOperationResult result = await manager.ActivateLicenseAsync("ABCD-1234");

                Assert.False(result.IsSuccess);
                Assert.Contains("ABCD-1234", result.Message);
                Assert.False(File.Exists(LicenseFile));
                Assert.False(manager.IsPro);
            }
        }

        [Fact]
        public async Task ValidatorReportsAnUnreachableServerAndAnUnreadableAnswer()
        {
            using (LicenseServer server = new LicenseServer(TestSupport.FreePort()))
            using (SolletroLicenseManager unreachable = NewManager("http://127.0.0.1:" + TestSupport.FreePort() + "/v1"))
            using (SolletroLicenseManager wrongPath = NewManager(server.ApiBaseUrl + "/elsewhere"))
            {
                Assert.StartsWith("The license server could not be reached", (await unreachable.ActivateLicenseAsync("KEY")).Message);
                Assert.StartsWith("The license server's answer could not be read", (await wrongPath.ActivateLicenseAsync("KEY")).Message);
            }
        }

        [Fact]
        public void CorruptStoredFileFallsBackToFreeAndDeactivateRemovesIt()
        {
            File.WriteAllText(LicenseFile, "not a license");
            using (SolletroLicenseManager manager = NewManager())
            {
                Assert.False(manager.IsPro);

                // Deactivation succeeds even when the stored file could not be read, and it
                // deletes that file.
                LicenseOperationResult result = manager.DeactivateLicense();

                Assert.True(result.IsSuccess);
                Assert.False(File.Exists(LicenseFile));
                Assert.Equal(LicenseType.Free, result.LicenseInfo.LicenseType);
            }
        }

        [Fact]
        public void ExpiredStoredLicenseIsDeletedOnReload()
        {
            // A Pro-type record whose expiry, in the /Date(milliseconds since the Unix epoch)/
            // JSON form, lies in the past. Loading it must leave the manager free and delete the
            // file.
            File.WriteAllText(LicenseFile, "{\"licenseType\":1,\"licenseKey\":\"OLD-KEY\",\"expiryDateUtc\":\"\\/Date(946684800000)\\/\"}");
            using (SolletroLicenseManager manager = NewManager())
            {
                Assert.False(manager.IsPro);
                Assert.False(File.Exists(LicenseFile));
            }
        }

        [Theory]
        [InlineData("https://checkout.example/buy", "https://store.example", "p1", "https://checkout.example/buy")]
        [InlineData("", "https://store.example/", "p1", "https://store.example/p1")]
        [InlineData("", "https://store.example/", "", "")]
        public void CheckoutUrlComesFromTheCheckoutUrlOrStoreAndProduct(string checkoutUrl, string storeUrl, string productId, string expected)
        {
            using (SolletroLicenseManager manager = new SolletroLicenseManager(new SolletroLicenseManagerOptions
            {
                StorageDirectoryPath = _storage,
                FastSpringCheckoutUrl = checkoutUrl,
                FastSpringStoreUrl = storeUrl,
                FastSpringProductId = productId
            }))
            {
                Assert.Equal(expected, manager.CheckoutUrl);
            }
        }

        [Theory]
        [InlineData("", "App")]
        [InlineData("Company", "")]
        public void StorageNeedsADirectoryOrCompanyAndApplicationName(string companyName, string applicationName)
        {
            // With no StorageDirectoryPath, both names are needed to place the storage, so an
            // empty one makes the constructor throw.
            Assert.Throws<InvalidOperationException>(() => new SolletroLicenseManager(
                new SolletroLicenseManagerOptions { CompanyName = companyName, ApplicationName = applicationName }));
        }
    }
}
