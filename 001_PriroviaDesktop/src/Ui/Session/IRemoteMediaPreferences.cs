/*
 * Declares asynchronous reading and writing of the media profile kept for each host device.
 */
using System.Threading.Tasks;
using Prirovia.Desktop.Session;

namespace Prirovia.Desktop.Ui.Session;

public interface IRemoteMediaPreferences
{
    Task<KernelMediaProfile> ReadAsync(string hostDeviceId);

    Task WriteAsync(string hostDeviceId, KernelMediaProfile profile);
}
