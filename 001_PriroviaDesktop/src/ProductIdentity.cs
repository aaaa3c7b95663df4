/*
 * Names and identifiers for the product, the host, the controller, the Windows service and the
 * executable. It also holds the command-line argument that marks a controller launched in the
 * background.
 */
namespace Prirovia.Desktop;
// Shared identity constants for the native host and controller.
public static class ProductIdentity
{
    public const string ProductName="Prirovia Remote";
    public const string VisibleName="Codow远程控制";
    public const string HostProductName="Prirovia Remote Host";
    public const string ControllerAppUserModelId="com.drarano.remote.controller.desktop";
    public const string HostAppUserModelId="com.drarano.remote.host";
    public const string HostServiceName="PriroviaRemoteHostService";
    public const string ExecutableName="Prirovia Remote.exe";
    public const string BackgroundControllerArgument="--background-controller";
}
