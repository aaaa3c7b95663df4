/*
 * Gives a frame projection its pixel format, which is always the format constant on the projection
 * type.
 */
using Prirovia.Desktop.Host.Input;
using Prirovia.Desktop.Host.LoginScreen;
using Prirovia.Desktop.Kernel;

namespace Prirovia.Desktop.Host.LoginScreen;

internal static class LoginScreenFrameExtensions
{
    public static string GetPixelFormat(this WindowsLoginScreenFrameProjection frame) =>
        WindowsLoginScreenFrameProjection.PixelFormat;
}
