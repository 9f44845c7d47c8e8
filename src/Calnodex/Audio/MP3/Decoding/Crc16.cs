/*
 * Bit-serial 16-bit CRC for frame headers. add_bits feeds bits into the running register, most
 * significant first. Checksum returns the register and resets it, so one instance can check
 * successive frames.
 */
using Calnodex.Audio.MP3.Support;

namespace Calnodex.Audio.MP3.Decoding
{
	/// <summary>
	/// Computes the 16-bit CRC used to check frame headers.
	/// </summary>
	sealed class Crc16
	{
		/// <summary>
		/// This is the generator polynomial we use for checksumming:
		/// x^16+x^15+x^2+1
		/// bit 15       ...       bit 0
		/// </summary>
        private static readonly short Polynomial;
        
		/// <summary>
		/// The current CRC.
		/// </summary>
        private short m_Crc;

        static Crc16()
        {
            Polynomial = (short)SupportClass.Identity(32773L);
        }
        
		/// <summary>
		/// Initializes new class instance.
		/// </summary>
        public Crc16()
	    {
		    m_Crc = (short)SupportClass.Identity(65535L);
	    }
        
        public void add_bits(int bitstring, int length)
	    {
		    // The mask starts at the highest of the low length bits of bitstring. For example,
		    // length 4 gives masks 8, 4, 2, then 1.
		    int bitmask = 1 << (length - 1);
		    int next;
		    do
		    {
			    // The register is XORed with the polynomial when its top bit differs from the
			    // incoming bit.
			    if ((m_Crc & 32768) == 0 ^ (bitstring & bitmask) == 0)
			    {
				    m_Crc <<= 1;
				    m_Crc = (short)(m_Crc ^ Polynomial);
			    }
			    else
			    {
				    m_Crc <<= 1;
			    }
			    next = SupportClass.URShift(bitmask, 1);
			    bitmask = next;
		    }
		    while (next != 0);
	    }
        
        public short Checksum()
	    {
		    short tmp = m_Crc;
		    m_Crc = (short)SupportClass.Identity(65535L);
		    return tmp;
	    }
    }
}
