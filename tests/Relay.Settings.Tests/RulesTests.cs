/*
 * Checks the settings rules directly: atomic saving of a diagnostic package, FirmwareViewPolicy
 * flags and static decisions, release-note parsing, and L10n language resolution, printf-to-.NET
 * format rewriting and translation fallback. Only the save fact touches disk, in a fresh temporary
 * folder; the fallback fact changes the shared L10n language and restores English in finally.
 */
using Relay.Settings;
using Xunit;

public class RulesTests
{
    [Fact]
    public void SaveAtomicallyReplacesTheFileAndLeavesNoTemporary()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var target = Path.Combine(folder, "diagnostics.zip");
        File.WriteAllText(target, "old");
        // The existing "old" file must be fully replaced by the three bytes, and only one file may
        // remain in the folder, so no temporary copy is left beside the target.
        DiagnosticPackage.SaveAtomically(target, new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(target));
        Assert.Single(Directory.GetFiles(folder));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void FirmwarePolicyGatesItsActions()
    {
        var transferring = new FirmwareViewPolicy(2, 3, 0, 1000, true, true, false);
        Assert.True(transferring.CanPause && transferring.CanCancel && transferring.Active);
        Assert.False(transferring.CanStart);
        // FirmwareViewPolicy is a positional record; a copy with Cancelling set turns CanCancel
        // off while every other argument stays the same.
        Assert.False((transferring with { Cancelling = true }).CanCancel);
        var interrupted = new FirmwareViewPolicy(8, 11, 0, 1000, true, false, false);
        Assert.False(interrupted.ShowResume);
        Assert.True((interrupted with { Busy = true }).ShowResume);
        Assert.True(new FirmwareViewPolicy(5, 0, 0, 0, true, false, false).NeedsInfo);
        Assert.True(new FirmwareViewPolicy(0, 0, 0, 0, true, false, false).ShowSavedResume);
        Assert.False(new FirmwareViewPolicy(0, 0, 0, 1000, false, false, false).CanSelect);
    }

    [Fact]
    public void FirmwareStaticRules()
    {
        Assert.True(FirmwareViewPolicy.IsSystemCancelling(5, false, 8));
        Assert.False(FirmwareViewPolicy.IsSystemCancelling(5, true, 8));
        Assert.True(FirmwareViewPolicy.IsWaitingForStand(true, true, false, 5, true, 0, 7, 7, 3, 0, 0));
        // Passing null instead of false for the third argument makes the same call return false,
        // as does making the ninth argument equal 7 on the next line.
        Assert.False(FirmwareViewPolicy.IsWaitingForStand(true, true, null, 5, true, 0, 7, 7, 3, 0, 0));
        Assert.False(FirmwareViewPolicy.IsWaitingForStand(true, true, false, 5, true, 0, 7, 7, 7, 0, 0));
        Assert.True(FirmwareViewPolicy.Committed(false, 4, false, 0, false));
        Assert.True(FirmwareViewPolicy.Committed(false, 3, true, 5, true));
        Assert.False(FirmwareViewPolicy.Committed(true, 0, true, 5, false));
        Assert.True(FirmwareViewPolicy.Committed(true, 3, false, 0, false));
        Assert.Equal("settings.relayQ.fw.status.restarting", FirmwareViewPolicy.InstallStatusKey(false, 1, true));
        Assert.Equal("settings.relayQ.firmware.status.waitStand", FirmwareViewPolicy.InstallStatusKey(true, 1, true));
        Assert.Equal("settings.relayQ.fw.status.installing.grip", FirmwareViewPolicy.InstallStatusKey(true, 2, false));
        Assert.Equal(0, FirmwareViewPolicy.PresentationError(true, 6, true, 0, 45));
        Assert.Equal(45, FirmwareViewPolicy.PresentationError(true, 6, true, 1, 45));
    }

    [Fact]
    public void ReleaseNotesSplitGlyphTitleAndBody()
    {
        // Paragraphs split on blank lines in CRLF or LF text; a leading glyph plus a body line
        // yields glyph, title and body, while any other paragraph is kept whole as the body.
        var notes = ReleaseNotes.Parse("✨ Faster\r\nDictation starts sooner.\r\n\r\nPlain paragraph\nwithout glyph\n\n🎙️ Title only");
        Assert.Equal(new ReleaseNote("✨", "Faster", "Dictation starts sooner."), notes[0]);
        Assert.Equal(new ReleaseNote("", "", "Plain paragraph\nwithout glyph"), notes[1]);
        Assert.Equal(new ReleaseNote("", "", "🎙️ Title only"), notes[2]);
    }

    [Fact]
    public void L10nResolvesTagsAndRewritesPrintfPatterns()
    {
        Assert.Equal("zh-Hans", L10n.Resolve("zh_TW"));
        Assert.Equal("ja", L10n.Resolve(" ja-JP"));
        Assert.Equal("en", L10n.Resolve("fr-FR"));
        Assert.Equal("en", L10n.Resolve(null));
        // %2$@ becomes {1} and %1$d {0}, literal braces are doubled and %% collapses to %;
        // unnumbered specifiers on the next line take indexes 0 and 1 in order.
        Assert.Equal("{1} of {0} {{x}} 100%", L10n.ToDotNetFormat("%2$@ of %1$d {x} 100%%"));
        Assert.Equal("{0:F2} {1:e6}", L10n.ToDotNetFormat("%.2f %e"));
        Assert.Equal("b a", L10n.Format("%2$@ %1$@", "a", "b"));
        // Format returns null when a placeholder refers to an argument that was not supplied.
        Assert.Null(L10n.Format("%2$@", "a"));
    }

    [Fact]
    public void L10nFallsBackToEnglishThenTheKey()
    {
        L10n.SetLanguage("ja-JP");
        try
        {
            Assert.Equal("Relayをインストール", L10n.T("win.installer.install"));
            Assert.Equal("Relay Setup", L10n.T("win.installer.title"));
            Assert.Equal("no.such.key", L10n.T("no.such.key"));
            Assert.Null(L10n.TryGet("no.such.key"));
        }
        finally { L10n.SetLanguage("en"); }
    }
}
