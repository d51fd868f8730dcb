/*
 * Round-trip tests for the encrypted stores. The supervisor's file storage is saved by one
 * instance and read back by another. The generic protected JSON store is checked for a missing
 * file, leftover temporary files and a corrupted byte. Both use TestProtector, so the content on
 * disk is really encrypted and authenticated.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ParentalControl.Core.Configuration;
using ParentalControl.Core.Filtering;
using ParentalControl.Core.Supervision;

namespace ParentalControl.Core.Tests;

public sealed class StorageTests
{
    [Fact]
    public void ConfigurationSavedByFileSupervisorStorageIsLoadedAgain()
    {
        using var temp = new TempDirectory();
        var configuration = new StoredConfiguration
        {
            Schedule = new ScheduleConfig { ChildAccount = new ChildAccountConfig { UserName = "Tom" } },
            WebFilter = new WebFilterConfig { Mode = FilterMode.Allowlist, AllowedDomains = ["ecole.test"] },
        };
        // Separate instances save and load, so the data can only come from disk.
        new FileSupervisorStorage(temp.Path, new TestProtector(), NullLogger<FileSupervisorStorage>.Instance).SaveConfiguration(configuration);

        var loaded = new FileSupervisorStorage(temp.Path, new TestProtector(), NullLogger<FileSupervisorStorage>.Instance).LoadConfiguration();

        Assert.Equal("Tom", loaded!.Schedule.ChildAccount.UserName);
        Assert.Equal(FilterMode.Allowlist, loaded.WebFilter!.Mode);
        Assert.Equal(["ecole.test"], loaded.WebFilter.AllowedDomains);
        // The configuration is written to config.dat in the given directory.
        Assert.True(File.Exists(Path.Combine(temp.Path, "config.dat")));
    }
}

public sealed class ProtectedJsonStoreTests
{
    [Fact]
    public void StoreRoundTripsEncryptedAndRefusesAFileItCannotRead()
    {
        using var temp = new TempDirectory();
        // The subfolder does not exist yet, so Save has to create it.
        var path = Path.Combine(temp.Path, "sous-dossier", "relais.dat");
        var store = new ParentalControl.Core.Storage.ProtectedJsonStore<ParentalControl.Core.Relay.RelayClientSettings>(path, new TestProtector());
        Assert.False(store.Exists);
        // A missing file loads as null rather than throwing.
        Assert.Null(store.Load());

        store.Save(new ParentalControl.Core.Relay.RelayClientSettings { ServerUrl = "https://relais.test", Token = "secret-du-pc" });

        Assert.Equal("secret-du-pc", store.Load().Token);
        // The token must not appear as readable text in the file.
        Assert.DoesNotContain("secret-du-pc", File.ReadAllText(path));
        // No .tmp file may remain after a save.
        Assert.False(File.Exists(path + ".tmp"));
        var bytes = File.ReadAllBytes(path);
        // Flipping one bit of the last byte breaks the authenticated ciphertext. Load must report
        // this as InvalidDataException rather than the cryptographic error TestProtector raises.
        bytes[^1] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => store.Load());
    }
}
