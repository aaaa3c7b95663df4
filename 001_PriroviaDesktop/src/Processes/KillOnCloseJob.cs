using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Prirovia.Desktop.Processes;

/// <summary>A job object that ends every process assigned to it when it is disposed.</summary>
public sealed class KillOnCloseJob : IDisposable
{
    private readonly SafeFileHandle job;

    public KillOnCloseJob()
    {
        job = Win32.CreateJobObjectW(0, null);
        if (job.IsInvalid) throw new Win32Exception(Marshal.GetLastPInvokeError());
        var limits = new Win32.JobExtendedLimits { LimitFlags = Win32.JobObjectLimitKillOnJobClose };
        if (!Win32.SetInformationJobObject(job, Win32.JobObjectExtendedLimitInformation, ref limits, Marshal.SizeOf<Win32.JobExtendedLimits>()))
        {
            var error = Marshal.GetLastPInvokeError();
            job.Dispose();
            throw new Win32Exception(error);
        }
    }

    public bool Assign(SafeProcessHandle process) => Win32.AssignProcessToJobObject(job, process);

    public void Dispose() => job.Dispose();
}
