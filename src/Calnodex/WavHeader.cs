/*
 * The 44-byte header of a PCM WAV file as AudioRecord.GetData fills and writes it field by field:
 * the RIFF chunk, the "fmt " chunk and the head of the "data" chunk.
 */
namespace Calnodex
{
    public struct WavHeader
    {
        public byte[] riffID;
        public uint size;
        public byte[] wavID;
        public byte[] fmtID;
        public uint fmtSize;
        public ushort AudioFormat;
        public ushort NumChannels;
        public uint SampleRate;
        public uint ByteRate;
        public ushort BlockAlign;
        public ushort BitsPerSample;
        public byte[] dataID;
        public uint dataSize;
    }
}
