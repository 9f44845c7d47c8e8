/*
 * Stand-in for the Win32 sound calls of winmm.dll that Audio/TextComponent.cs (PlaySound) and
 * Audio/WaveInSafeHandle.cs, Audio/WaveOutSafeHandle.cs (waveInClose, waveOutClose) make; winmm does
 * not exist on Linux. PlaySound plays a WAV file through Debian's aplay (package alsa-utils). When
 * the environment setting CALNODEX_SOUND_OUT names a file, the WAV is copied to that file instead of
 * being played, for a machine without a sound device. A system alias plays <alias>.wav from the
 * folder named by CALNODEX_SOUND_DIR (default: the "sounds" folder beside the program), and nothing
 * when there is no such file. waveInOpen hands the microphone stand-in (stubs/WaveIn.cs) a device
 * handle, which waveInClose takes back; no wave-out device is opened, so waveOutClose knows no handle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Calnodex.Audio
{
    public static class NativeMethods
    {
        [Flags]
        public enum PlaySoundFlagS : uint
        {
            SND_ASYNC = 0x0001,
            SND_NODEFAULT = 0x0002,
            SND_PURGE = 0x0040,
            SND_ALIAS = 0x00010000,
            SND_FILENAME = 0x00020000
        }

        public enum MMSYSERROR
        {
            MMSYSERR_NOERROR = 0,
            MMSYSERR_INVALHANDLE = 5
        }

        static readonly object SoundLock = new object();
        static Process Player;

        /// <summary>
        /// Plays a WAV file or a system alias, or stops the sound playing when pszSound is null.
        /// Returns 1 on success and 0 when the sound cannot be found or played. Only one sound plays
        /// at a time, so any call first stops the one playing, as SND_PURGE asks. The default
        /// sound is never played for a missing one (the callers pass SND_NODEFAULT).
        /// </summary>
        public static uint PlaySound(string pszSound, IntPtr hmod, PlaySoundFlagS fdwSound)
        {
            Process started;
            lock (SoundLock)
            {
                StopPlayer();
                if (pszSound == null)
                {
                    return 1;
                }
                string file = null;
                bool isAlias = (fdwSound & PlaySoundFlagS.SND_ALIAS) != 0;
                if (!isAlias)
                {
                    file = LocalPath(pszSound);
                    // Without SND_FILENAME or SND_ALIAS, Win32 tries the name as an alias when no
                    // such file exists.
                    if ((fdwSound & PlaySoundFlagS.SND_FILENAME) == 0 && !File.Exists(file))
                    {
                        isAlias = true;
                    }
                }
                if (isAlias)
                {
                    file = AliasFile(pszSound);
                    if (file == null)
                    {
                        // The alias is mapped to no sound: nothing plays.
                        return 1;
                    }
                }
                if (!File.Exists(file) || !IsWave(file))
                {
                    return 0;
                }
                string outFile = Environment.GetEnvironmentVariable("CALNODEX_SOUND_OUT");
                if (!string.IsNullOrEmpty(outFile))
                {
                    File.Copy(file, outFile, true);
                    return 1;
                }
                ProcessStartInfo info = new ProcessStartInfo("aplay", "-q \"" + file.Replace("\"", "\\\"") + "\"");
                info.UseShellExecute = false;
                try
                {
                    started = Process.Start(info);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // aplay is not installed.
                    return 0;
                }
                Player = started;
            }
            if ((fdwSound & PlaySoundFlagS.SND_ASYNC) != 0)
            {
                return 1;
            }
            // A synchronous call waits outside the lock, so another call can still stop the sound.
            try
            {
                started.WaitForExit();
                return started.ExitCode == 0 ? 1u : 0u;
            }
            catch (InvalidOperationException)
            {
                // Stopped and released by another call.
                return 0;
            }
        }

        static readonly System.Collections.Generic.HashSet<IntPtr> OpenWaveIn = new System.Collections.Generic.HashSet<IntPtr>();
        static int LastWaveIn = 0;

        /// <summary>
        /// Opens the wave input device (the stand-in microphone) and returns its handle.
        /// </summary>
        internal static WaveInSafeHandle waveInOpen(int deviceId)
        {
            lock (OpenWaveIn)
            {
                LastWaveIn++;
                IntPtr h = new IntPtr(LastWaveIn);
                OpenWaveIn.Add(h);
                return new WaveInSafeHandle(h);
            }
        }

        /// <summary>
        /// Closes a wave input device handle given by waveInOpen; any other handle is unknown.
        /// </summary>
        public static MMSYSERROR waveInClose(SafeHandle hwi)
        {
            lock (OpenWaveIn)
            {
                if (OpenWaveIn.Remove(hwi.DangerousGetHandle()))
                {
                    return MMSYSERROR.MMSYSERR_NOERROR;
                }
            }
            return MMSYSERROR.MMSYSERR_INVALHANDLE;
        }

        /// <summary>
        /// Closes a wave output device handle. No device is opened by this stand-in, so every
        /// handle is unknown to it.
        /// </summary>
        public static MMSYSERROR waveOutClose(SafeHandle hwo)
        {
            return MMSYSERROR.MMSYSERR_INVALHANDLE;
        }

        static void StopPlayer()
        {
            if (Player == null)
            {
                return;
            }
            try
            {
                if (!Player.HasExited)
                {
                    Player.Kill();
                    Player.WaitForExit(2000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            Player.Dispose();
            Player = null;
        }

        static string LocalPath(string name)
        {
            if (Path.DirectorySeparatorChar == '/')
            {
                return name.Replace('\\', '/');
            }
            return name;
        }

        static string AliasFile(string alias)
        {
            if (alias.IndexOf('/') >= 0 || alias.IndexOf('\\') >= 0)
            {
                return null;
            }
            string dir = Environment.GetEnvironmentVariable("CALNODEX_SOUND_DIR");
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sounds");
            }
            string file = Path.Combine(dir, alias + ".wav");
            if (File.Exists(file))
            {
                return file;
            }
            return null;
        }

        static bool IsWave(string file)
        {
            byte[] head = new byte[12];
            int read = 0;
            using (FileStream fs = File.OpenRead(file))
            {
                while (read < head.Length)
                {
                    int n = fs.Read(head, read, head.Length - read);
                    if (n <= 0)
                    {
                        break;
                    }
                    read += n;
                }
            }
            return read == 12 && head[0] == 'R' && head[1] == 'I' && head[2] == 'F' && head[3] == 'F'
                && head[8] == 'W' && head[9] == 'A' && head[10] == 'V' && head[11] == 'E';
        }
    }
}
