/*
 * Replacement for the WaveFormat class of the WinMM.Net wave-in library (not served by any
 * registry), which AudioRecord uses to open the microphone and to write the WAV header. PCM only,
 * with the members AudioRecord calls.
 */
namespace Calnodex.Audio
{
    public class WaveFormat
    {
        public int Channels;
        public int SamplesPerSecond;
        public int BitsPerSample;

        public WaveFormat(int samplesPerSecond, int bitsPerSample, int channels)
        {
            SamplesPerSecond = samplesPerSecond;
            BitsPerSample = bitsPerSample;
            Channels = channels;
        }

        /// <summary>
        /// 8000 samples a second, 16 bits, one channel.
        /// </summary>
        public static WaveFormat Pcm8Khz16BitMono
        {
            get { return new WaveFormat(8000, 16, 1); }
        }

        /// <summary>
        /// Bytes of one second of sound.
        /// </summary>
        public int AverageBytesPerSecond
        {
            get { return SamplesPerSecond * Channels * BitsPerSample / 8; }
        }
    }
}
