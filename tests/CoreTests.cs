using System.Text.Json;
using Companion.Launcher.Core;
using Xunit;

namespace Companion.Tests;

public class CoreTests
{
    [Fact]
    public void IdentityRejectsDeviceNames()
    {
        Assert.Throws<ArgumentException>(() => Identity.Validate("nul.save"));
        Assert.Equal("console", Identity.Validate("console"));
    }

    [Fact]
    public void Crc()
    {
        Assert.Equal(0xcbf43926u, RomIdentity.Crc32("123456789"u8.ToArray()));
    }
}
