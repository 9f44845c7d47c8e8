/*
 * Table-driven CRC-32. The constructor fills a 256-entry table once, and each ComputeChecksum call
 * then folds in one byte per table lookup.
 */
using System;
using System.Security.Cryptography;
namespace Calnodex
{
	using System;
	public class Crc32
	{
		uint[] table;
	
		/// <summary>
		/// The register starts at all ones and is inverted at the end, so an empty array returns
		/// zero.
		/// </summary>
		public uint ComputeChecksum(byte[] bytes) {
		    uint crc = 0xffffffff;
		    for(int i = 0; i < bytes.Length; ++i) {
		        byte index = (byte)(((crc) & 0xff) ^ bytes[i]);
		        crc = (uint)((crc >> 8) ^ table[index]);
		    }
		    return ~crc;
		}
	
		public byte[] ComputeChecksumBytes(byte[] bytes) {
		    // Bytes come out in BitConverter's machine byte order.
		    return BitConverter.GetBytes(ComputeChecksum(bytes));
		}
	
		public Crc32() {
		    uint poly = 0xedb88320;
		    table = new uint[256];
		    uint temp = 0;
		    for(uint i = 0; i < table.Length; ++i) {
		        temp = i;
		        for(int j = 8; j > 0; --j) {
		            if((temp & 1) == 1) {
		                temp = (uint)((temp >> 1) ^ poly);
		            } else {
		                temp >>= 1;
		            }
		        }
		        table[i] = temp;
		    }
		}
	}
}
