/*
 * Delegates that launch an installer and check its signature for a publisher and platform.
 */
namespace Prirovia.Desktop.Release;

public delegate Task<string> InstallerLauncher(string filePath);

public delegate Task InstallerSignatureVerifier(string filePath, string publisher, string platform);
