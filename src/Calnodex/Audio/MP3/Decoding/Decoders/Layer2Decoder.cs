/*
 * Builds the per-subband decoders for an MPEG audio Layer II frame according to the header's
 * channel mode, and reads each subband's scale-factor selection.
 */
using Calnodex.Audio.MP3.Decoding.Decoders.Layer2;

namespace Calnodex.Audio.MP3.Decoding.Decoders
{
	internal class Layer2Decoder: LayerIDecoder, IFrameDecoder
	{
		protected internal override void  CreateSubbands()
		{
			int i;
			
			// Mode 3 is single channel; mode 1 is joint stereo, where subbands from the
			// intensity-stereo bound upward get intensity-stereo decoders.
			if (mode == 3)
			{
				for (i = 0; i < num_subbands; ++i)
					subbands[i] = new SubbandLayer2(i);
			}
			else if (mode == 1)
			{
				for (i = 0; i < header.intensity_stereo_bound(); ++i)
					subbands[i] = new SubbandLayer2Stereo(i);
				
				for (; i < num_subbands; ++i)
					subbands[i] = new SubbandLayer2IntensityStereo(i);
			}
			else
			{
				for (i = 0; i < num_subbands; ++i)
					subbands[i] = new SubbandLayer2Stereo(i);
			}
		}

		protected internal override void  ReadScaleFactorSelection()
		{
			for (int i = 0; i < num_subbands; i++)
			{
				((SubbandLayer2) subbands[i]).read_scalefactor_selection(stream, crc);
			}
		}
	}
}
