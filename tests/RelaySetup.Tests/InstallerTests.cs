using System;
using Xunit;

public class InstallerTests
{
    [Fact]
    public void NormalizeTargetRefusesInvalidPaths()
    {
        foreach (var invalid in new[] { "", @"C:\", "relative", @"C:relative", @"\\server\share", @"C:\a""b", @"C:\a:stream" })
            Assert.ThrowsAny<Exception>(() => Program.NormalizeTarget(invalid));
    }
}
