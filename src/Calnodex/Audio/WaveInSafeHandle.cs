/*
 * Owns a native wave-input device handle and closes it with waveInClose when released; a handle of
 * 0 or -1 counts as invalid, as SafeHandleZeroOrMinusOneIsInvalid defines.
 */
using System;
using System.Security;
using System.Security.Permissions;
using System.Diagnostics.CodeAnalysis;
using Microsoft;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
namespace Calnodex.Audio
{
    // Win32 resource wrapper for wave input devices.

    [SuppressUnmanagedCodeSecurity]
    [PermissionSetAttribute(SecurityAction.InheritanceDemand, Name = "FullTrust")]
    [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode = true)]
    internal sealed class WaveInSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public WaveInSafeHandle() : base(true) {
        }

        public WaveInSafeHandle(IntPtr tempHandle) : base(true) {
            this.SetHandle(tempHandle);
        }

        protected override bool ReleaseHandle()
        {
            if (!IsInvalid)
            {
                NativeMethods.MMSYSERROR res = NativeMethods.waveInClose(this);
                 // Returns true only when waveInClose reports MMSYSERR_NOERROR; false tells the
                 // runtime the release failed.
                 return (res == NativeMethods.MMSYSERROR.MMSYSERR_NOERROR);
            }
            return true;
        }

    }// class WaveInSafeHandle

}
