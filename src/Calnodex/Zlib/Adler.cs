namespace Calnodex.Zlib {
  /**
  <summary>
  Computes an Adler-32 checksum
  </summary>
  */
  public sealed class Adler {
    static readonly uint BASE=65521;
    static readonly int NMAX=5552;
    /**
    <summary>
    Compute an Adler-32 checksum
    adler is the initial checksum value
    buf is the array of bytes to compute the checksum over
    index is the index of the first byte to use for computation
    len is the number of bytes to use for computation
    This function computes the Adler-32 checksum of some or all of the data in an array of bytes over an initial checksum value. Either or both values must be ≥ 0.
    Note that the algorithm is meant as a replacement for the Cyclic Redundancy Check (CRC), but not as a cryptographically strong hash function.
    If the buf is null, this function returns 1, the expected initial value for an Adler-32 checksum.
    </summary>
    */
    public static uint Adler32(uint adler,byte[] buf,int index,int len) {
      if (buf==null) {
        return 1;
      }
      uint adler32=adler&0xffff;
      uint adler32_a=(adler>>16)&0xffff;
      while (len>0) {
        int n=(len<NMAX ? len : NMAX);
        len-=n;
        while (n>=16) {
          adler32+=buf[index++];adler32_a+=adler32;
          adler32+=buf[index++];adler32_a+=adler32;
          adler32+=buf[index++];adler32_a+=adler32;
          adler32+=buf[index++];adler32_a+=adler32;
          adler32+=buf[index++];adler32_a+=adler32;
          adler32+=buf[index++];adler32_a+=adler32;
          adler32+=buf[index++];adler32_a+=adler32;
          adler32+=buf[index++];adler32_a+=adler32;
          adler32+=buf[index++];adler32_a+=adler32;
          adler32+=buf[index++];adler32_a+=adler32;
          adler32+=buf[index++];adler32_a+=adler32;
          adler32+=buf[index++];adler32_a+=adler32;
          adler32+=buf[index++];adler32_a+=adler32;
          adler32+=buf[index++];adler32_a+=adler32;
          adler32+=buf[index++];adler32_a+=adler32;
          adler32+=buf[index++];adler32_a+=adler32;
          n-=16;
        }
        if (n!=0) {
          do {
            adler32+=buf[index++];adler32_a+=adler32;
          } while (--n!=0);
        }
        adler32%=BASE;
        adler32_a%=BASE;
      }
      return (adler32_a<<16)|adler32;
    }
  }
}
