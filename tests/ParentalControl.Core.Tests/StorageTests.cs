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
        new FileSupervisorStorage(temp.Path, new TestProtector(), NullLogger<FileSupervisorStorage>.Instance).SaveConfiguration(configuration);

        var loaded = new FileSupervisorStorage(temp.Path, new TestProtector(), NullLogger<FileSupervisorStorage>.Instance).LoadConfiguration();

        Assert.Equal("Tom", loaded!.Schedule.ChildAccount.UserName);
        Assert.Equal(FilterMode.Allowlist, loaded.WebFilter!.Mode);
        Assert.Equal(["ecole.test"], loaded.WebFilter.AllowedDomains);
        Assert.True(File.Exists(Path.Combine(temp.Path, "config.dat")));
    }
}
