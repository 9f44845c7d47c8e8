/*
 * Stand-in for a microphone, in the form of the WaveIn class of the WinMM.Net library that
 * AudioRecord uses (winmm's waveIn device does not exist here). The "microphone" plays the WAV
 * file named by the environment setting CALNODEX_MIC_WAV: Start delivers its samples in buffers of
 * BufferSize bytes, in real time, through DataReady on a thread of its own, and silence (zero
 * samples) after the end of the file, as a quiet room would, until Stop. Open checks that the file
 * holds PCM in the format asked for and takes a device handle from NativeMethods.waveInOpen;
 * Close gives the handle back through WaveInSafeHandle.
 */
using System;
using System.IO;
using System.Threading;

namespace Calnodex.Audio
{
    public class WaveIn : IDisposable
    {
        public event EventHandler<DataReadyEventArgs> DataReady;
        public int BufferQueueSize = 8;
        public int BufferSize = 4096;

        int DeviceId;
        WaveFormat Format;
        WaveInSafeHandle Handle;
        byte[] Samples;
        Thread Worker;
        volatile bool Running;

        /// <summary>
        /// deviceId -1 is the default device, the only one this stand-in has.
        /// </summary>
        public WaveIn(int deviceId)
        {
            DeviceId = deviceId;
        }

        public void Open(WaveFormat format)
        {
            if (Handle != null)
            {
                throw new InvalidOperationException("The device is already open.");
            }
            string file = Environment.GetEnvironmentVariable("CALNODEX_MIC_WAV");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                throw new IOException("No microphone: CALNODEX_MIC_WAV names no WAV file.");
            }
            Samples = ReadPcm(file, format);
            Format = format;
            Handle = NativeMethods.waveInOpen(DeviceId);
        }

        public void Start()
        {
            if (Handle == null)
            {
                throw new InvalidOperationException("The device is not open.");
            }
            if (Running)
            {
                return;
            }
            Running = true;
            Worker = new Thread(Deliver);
            Worker.IsBackground = true;
            Worker.Start();
        }

        public void Stop()
        {
            Running = false;
            Thread w = Worker;
            Worker = null;
            // Stop may be called from a DataReady handler, on the worker itself.
            if (w != null && w != Thread.CurrentThread)
            {
                w.Join();
            }
        }

        public void Close()
        {
            Stop();
            if (Handle != null)
            {
                Handle.Dispose();
                Handle = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        void Deliver()
        {
            int size = BufferSize - BufferSize % (Format.Channels * Format.BitsPerSample / 8);
            int bytesPerSecond = Format.AverageBytesPerSecond;
            long sent = 0;
            int at = 0;
            System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            while (Running)
            {
                byte[] buffer = new byte[size];
                if (at < Samples.Length)
                {
                    int n = Math.Min(size, Samples.Length - at);
                    Array.Copy(Samples, at, buffer, 0, n);
                    at += n;
                }
                sent += size;
                // A buffer is full only once its time has passed.
                long due = sent * 1000 / bytesPerSecond - clock.ElapsedMilliseconds;
                if (due > 0)
                {
                    Thread.Sleep((int)due);
                }
                EventHandler<DataReadyEventArgs> h = DataReady;
                if (Running && h != null)
                {
                    h(this, new DataReadyEventArgs(buffer));
                }
            }
        }

        // The sample bytes of a PCM WAV file, which must be in the given format.
        static byte[] ReadPcm(string file, WaveFormat format)
        {
            using (BinaryReader br = new BinaryReader(File.OpenRead(file)))
            {
                if (new string(br.ReadChars(4)) != "RIFF")
                {
                    throw new InvalidDataException("Not a WAV file: " + file);
                }
                br.ReadInt32();
                if (new string(br.ReadChars(4)) != "WAVE")
                {
                    throw new InvalidDataException("Not a WAV file: " + file);
                }
                bool fmt = false;
                while (br.BaseStream.Position + 8 <= br.BaseStream.Length)
                {
                    string id = new string(br.ReadChars(4));
                    int len = br.ReadInt32();
                    if (id == "fmt ")
                    {
                        int tag = br.ReadInt16();
                        int channels = br.ReadInt16();
                        int rate = br.ReadInt32();
                        br.ReadInt32();
                        br.ReadInt16();
                        int bits = br.ReadInt16();
                        if (tag != 1 || channels != format.Channels || rate != format.SamplesPerSecond || bits != format.BitsPerSample)
                        {
                            throw new InvalidDataException("The WAV file is not PCM " + format.SamplesPerSecond + " Hz, " + format.BitsPerSample + " bits, " + format.Channels + " channel(s): " + file);
                        }
                        fmt = true;
                        br.BaseStream.Seek(len - 16 + (len & 1), SeekOrigin.Current);
                    }
                    else if (id == "data" && fmt)
                    {
                        int n = (int)Math.Min(len, br.BaseStream.Length - br.BaseStream.Position);
                        return br.ReadBytes(n);
                    }
                    else
                    {
                        br.BaseStream.Seek(len + (len & 1), SeekOrigin.Current);
                    }
                }
                throw new InvalidDataException("No sound data in " + file);
            }
        }
    }
}
