/*
 * Replacement for the DataReadyEventArgs of the WinMM.Net wave-in library: the bytes of one filled
 * recording buffer, handed to WaveIn.DataReady.
 */
using System;

namespace Calnodex.Audio
{
    public class DataReadyEventArgs : EventArgs
    {
        public byte[] Data;

        public DataReadyEventArgs(byte[] data)
        {
            Data = data;
        }
    }
}
