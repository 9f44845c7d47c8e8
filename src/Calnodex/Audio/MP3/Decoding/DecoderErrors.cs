/*
 * Defines decoder error codes as consecutive offsets from the bitstream decoder error base.
 */
namespace Calnodex.Audio.MP3.Decoding
{
	/// <summary> Error codes that can be thrown in DecoderExceptions.
	/// </summary>
	internal struct DecoderErrors
	{
		public static readonly int UNKNOWN_ERROR = BitstreamErrors.DECODER_ERROR;
		public static readonly int UNSUPPORTED_LAYER = BitstreamErrors.DECODER_ERROR + 1;
	}
}
