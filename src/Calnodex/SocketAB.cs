/*
 * Relays bytes in both directions between sockets A and B, using one thread per direction, until
 * each side closes or one fails. Start must be called after A, B and Pa are set. Each thread, when
 * it ends, clears the shared IsRun flag and removes this object from Pa.Connect.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Calnodex;

namespace Calnodex
{
    public class SocketAB : MyJob
    {
        public Socket A, B;
        public Thread Ta;
        public Thread Tb;
        public ProxyServer Pa;
        public override void Start() {
            Ta = new Thread(CheckA);
            Ta.Start();
            Tb = new Thread(CheckB);
            Tb.Start();
        }
        private void CheckA()
        {
            /*
             Socket A Read 
             Socket B Write
             */
            try
            {
                
                // Polls every 20 ms until B connects, then copies everything read from A to B.
                // IsRun is checked only here, so once copying starts it continues until A's
                // Receive returns nothing or throws.
                while (IsRun&&A.Connected)
                {
                    if (B.Connected)
                    {
                        byte[] b = ReadByte(A);
                        while (b.Length > 0)
                        {
                            B.Send(b);
                            b = ReadByte(A);
                        }
                        // An empty read means A finished sending. Shutting down B's send side
                        // passes that end-of-stream on, while B can still send toward A.
                        B.Shutdown(SocketShutdown.Send);
                        break;
                    }
                    Thread.Sleep(20);
                }
                
            }
            catch (Exception e)
            {
                // On a failure IsRun is cleared and both sockets are disconnected for the whole
                // pair.
                IsRun = false;
                try { if (A.Connected) A.Disconnect(false); } catch (Exception) { }
                try { if (B.Connected) B.Disconnect(false); } catch (Exception) { }
                
                Console.WriteLine("A loi " + e.Message+A.Connected+B.Connected);
            }
            // Reached on every exit path of this thread.
            IsRun = false;
            Pa.Connect.Remove(this);
        }
        private void CheckB()
        {
            /*
             Socket B Read 
             Socket A Write
             */
            try
            {
                
                // Mirror of CheckA: reads from B and writes to A.
                while (IsRun && A.Connected)
                {
                    if (B.Connected)
                    {
                        byte[] b = ReadByte(B);
                        while (b.Length > 0)
                        {
                            A.Send(b);
                            b = ReadByte(B);
                        }
                        A.Shutdown(SocketShutdown.Send);
                        break;
                    }
                    Thread.Sleep(20);
                }
                
            }
            catch (Exception e)
            {
                IsRun = false;
                try { if (A.Connected) A.Disconnect(false); } catch (Exception) { }
                try { if (B.Connected) B.Disconnect(false); } catch (Exception) { }
                
                Console.WriteLine("B loi "+e.Message + A.Connected + B.Connected);
            }
            IsRun = false;
            Pa.Connect.Remove(this);
        }
        /// <summary>
        /// Blocks until data arrives and returns only the bytes received, at most 10000. A
        /// zero-length result means the peer shut down its sending side.
        /// </summary>
        private static byte[] ReadByte(Socket handle)
        {
            byte[] bytes = new byte[10000];
            int n=handle.Receive(bytes);
            
            return Bytes.SubBytes(bytes,0,n);
        }
    }

}
