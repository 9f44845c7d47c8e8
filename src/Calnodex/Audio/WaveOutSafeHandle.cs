/*
 * Wraps a waveOut device handle so that the runtime closes it through waveOutClose on release.
 * Zero and minus one count as invalid, and a close reports success only when it returns
 * MMSYSERR_NOERROR.
 */
namespace Calnodex.Audio {
    using System;
    using System.Runtime.CompilerServices;
    using Microsoft.Win32.SafeHandles;

    internal sealed class WaveOutSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public WaveOutSafeHandle() : base(true)
        {
        }

        public WaveOutSafeHandle(IntPtr tempHandle) : base(true)
        {
            this.handle = tempHandle;
        }

        protected override bool ReleaseHandle()
        {
            if (!this.IsInvalid)
            {
				var result = NativeMethods.waveOutClose(this);
                return result == NativeMethods.MMSYSERROR.MMSYSERR_NOERROR;
            }
            return true;
        }
    }
}
