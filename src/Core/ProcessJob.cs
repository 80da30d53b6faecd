using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using TordaNia.Core.Win32;

namespace TordaNia.Core
{
    /// <summary>
    /// Объект задания Windows с KILL_ON_JOB_CLOSE: ядра умирают вместе с приложением, даже если
    /// оно упало. Любой сбой нативного API глотается (ядро тогда просто живёт само по себе).
    /// </summary>
    internal static class ProcessJob
    {
        private static readonly object Gate = new object();
        private static IntPtr _job;
        private static bool _failed;

        public static void Attach(Process process)
        {
            try
            {
                IntPtr job = Job();
                if (job == IntPtr.Zero || process == null) return;
                NativeMethods.AssignProcessToJobObject(job, process.Handle);
            }
            catch { }
        }

        private static IntPtr Job()
        {
            lock (Gate)
            {
                if (_job != IntPtr.Zero || _failed) return _job;
                try
                {
                    IntPtr job = NativeMethods.CreateJobObject(IntPtr.Zero, null);
                    if (job == IntPtr.Zero) { _failed = true; return IntPtr.Zero; }
                    var info = new NativeMethods.JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
                    info.BasicLimitInformation.LimitFlags = NativeMethods.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
                    NativeMethods.SetInformationJobObject(job, NativeMethods.JobObjectExtendedLimitInformation,
                        ref info, Marshal.SizeOf(typeof(NativeMethods.JOBOBJECT_EXTENDED_LIMIT_INFORMATION)));
                    // Дескриптор не закрываем: задание живёт, пока жив процесс приложения.
                    _job = job;
                }
                catch { _failed = true; }
                return _job;
            }
        }
    }
}
