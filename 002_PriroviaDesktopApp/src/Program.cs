using Prirovia.Desktop.App.Resident;
using Prirovia.Desktop.App.Surface;
using Prirovia.Desktop.Host;
using Prirovia.Desktop.Host.Embedded;
using Prirovia.Desktop.Processes;

namespace Prirovia.Desktop.App;

/// <summary>
/// The one executable's start: the arguments decide the role once. The controller role is the
/// surface child when the surface arguments are given, else the resident; the host role needs the
/// host's role argument together with the host's arguments; anything else is refused.
/// </summary>
internal static class Program
{
    /// <summary>The exit code of a command line that fits no role.</summary>
    public const int RefusedExitCode = 64;

    [STAThread]
    private static int Main(string[] args)
    {
        var executable = Environment.ProcessPath!;
        switch (Role(args))
        {
            case LaunchRole.Host:
                var version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
                return HostEntry.Run(args, executable, version);
            case LaunchRole.Controller:
                return SurfaceArguments.Parse(args) is { } surface
                    ? SurfaceProcess.Run(surface)
                    : ResidentProcess.Run(args, executable);
            default:
                Console.Error.WriteLine("launch-role-refused");
                return RefusedExitCode;
        }
    }

    private static LaunchRole Role(string[] args)
    {
        var roles = args.Where(argument => argument.StartsWith("--prirovia-role=", StringComparison.Ordinal)).ToArray();
        var host = HostEntry.Parse(args) is { Background: true } or { Embedded: true };
        // A surface argument that does not parse names no launch the resident could serve.
        var surface = args.Any(argument => argument.StartsWith("--prirovia-surface", StringComparison.Ordinal));
        if (roles.Length == 0 && !host && (!surface || SurfaceArguments.Parse(args) is not null))
            return LaunchRole.Controller;
        return roles is [BundledHostLauncher.UnifiedHostRoleArgument] && host && !surface
            ? LaunchRole.Host
            : LaunchRole.Refuse;
    }
}
