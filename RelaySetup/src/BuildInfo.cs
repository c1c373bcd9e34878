/// <summary>
/// Build-time constants: the version string shown in the installer sidebar, and a SHA-256 digest.
/// </summary>
static class BuildInfo
{
    internal const string Version = "0.5.4";
    internal const string PayloadSha256 = "F79D7A1D349AE329B879CC9825BECCCD2BE9D67B73E8814A25A925DFBA0831CD";
}
