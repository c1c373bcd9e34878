/*
 * Tests the setup program's localizer and target-folder rules: Translate under several UI
 * cultures, NormalizeTarget rejecting malformed paths, ValidateTarget accepting a folder only when
 * empty or holding an existing install, and ExtractPayload failing hash verification without
 * leaving a RelaySetup-* temporary directory. The culture test saves and restores CurrentUICulture
 * because it is process-wide.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

public class InstallerTests
{
    [Fact]
    public void TranslatorFollowsTheUiLanguageAndFallsBack()
    {
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            var cultures = new[] { "en-US", "zh-CN", "ja-JP", "fr-FR" };
            var expected = new[] { "Install Relay", "安装 Relay", "Relayをインストール", "Install Relay" };
            for (var index = 0; index < cultures.Length; index++)
            {
                CultureInfo.CurrentUICulture = new CultureInfo(cultures[index]);
                Assert.Equal(expected[index], Localizer.Translate("win.installer.install"));
                // auth.welcome is expected in English under every culture, and an unknown key is
                // returned as-is.
                Assert.Equal("Welcome to Relay", Localizer.Translate("auth.welcome"));
                Assert.Equal("missing.test.key", Localizer.Translate("missing.test.key"));
            }
        }
        finally { CultureInfo.CurrentUICulture = culture; }
    }

    [Fact]
    public void NormalizeTargetRefusesInvalidPaths()
    {
        var messages = new[] { Localizer.Translate("win.installer.absolutePath"), Localizer.Translate("win.installer.dedicatedFolder") };
        // Covers empty, a drive root, relative, drive-relative, UNC, an embedded quote and a colon
        // after the drive; each must throw one of the two localized messages.
        foreach (var invalid in new[] { "", @"C:\", "relative", @"C:relative", @"\\server\share", @"C:\a""b", @"C:\a:stream" })
            Assert.Contains(Assert.ThrowsAny<Exception>(() => Program.NormalizeTarget(invalid)).Message, messages);
    }

    [Fact]
    public void ValidateTargetAcceptsOnlyEmptyFoldersOrAnInstall()
    {
        var fixture = Path.Combine(Path.GetTempPath(), "Relay-installer-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(fixture);
        try
        {
            File.WriteAllText(Path.Combine(fixture, "unrelated.txt"), "keep");
            var error = Assert.ThrowsAny<Exception>(() => Program.ValidateTarget(fixture));
            Assert.Equal(Localizer.Translate("win.installer.nonempty"), error.Message);
            Assert.True(File.Exists(Path.Combine(fixture, "unrelated.txt")));
            File.WriteAllText(Path.Combine(fixture, "Update.exe"), "");
            // Update.exe alone does not count as an install; adding current/sq.version does, and
            // validation then succeeds despite the unrelated file.
            Assert.ThrowsAny<Exception>(() => Program.ValidateTarget(fixture));
            Directory.CreateDirectory(Path.Combine(fixture, "current"));
            File.WriteAllText(Path.Combine(fixture, "current", "sq.version"), "");
            Program.ValidateTarget(fixture);
            // Validation leaves all three entries in place: unrelated.txt, Update.exe and current.
            Assert.Equal(3, Directory.GetFileSystemEntries(fixture).Length);
        }
        finally { Directory.Delete(fixture, true); }
    }

    [Fact]
    public void ExtractPayloadRefusesAPayloadThatFailsItsHash()
    {
        // Counting matching temporary directories before and after shows that a failed extraction
        // removes its working folder.
        var before = Directory.GetDirectories(Path.GetTempPath(), "RelaySetup-*").Length;
        var error = Assert.ThrowsAny<Exception>(() => Program.ExtractPayload());
        Assert.Equal(Localizer.Translate("win.installer.verification"), error.Message);
        Assert.Equal(before, Directory.GetDirectories(Path.GetTempPath(), "RelaySetup-*").Length);
    }
}
