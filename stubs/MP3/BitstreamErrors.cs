/*
 * Replacement for the BitstreamErrors codes of the MP3Sharp library, of which DecoderErrors
 * (src/Calnodex/Audio/MP3/Decoding/DecoderErrors.cs) uses the base of the decoder's codes. As in
 * that library, bitstream errors count from 0x100 and decoder errors from 0x200.
 */
namespace Calnodex.Audio.MP3.Decoding
{
    internal struct BitstreamErrors
    {
        public static readonly int BITSTREAM_ERROR = 0x100;
        public static readonly int DECODER_ERROR = 0x200;
    }
}
