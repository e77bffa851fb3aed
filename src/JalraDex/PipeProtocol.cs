/*
 * Reads one newline-terminated line of printable ASCII from a stream; pipe replies are read this
 * way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace JalraDex {
    // Verwerkt zowel de serverregel als het statusantwoord.
    internal static class PipeProtocol {
        internal static string ReadLine(Stream stream,int timeout) {
            StringBuilder b=new StringBuilder();
            byte[] one=new byte[1];
            // One deadline covers the whole line, and each byte read waits only for what remains:
            // with 800 ms and 700 ms elapsed, the next read may wait 100 ms.
            var sw=Stopwatch.StartNew();
            while (b.Length<256) {
                int wait=timeout-(int)sw.ElapsedMilliseconds;
                if (wait<=0) throw new TimeoutException();
                var task=stream.ReadAsync(one,0,1);
                if (!task.Wait(wait)) throw new TimeoutException();
                if (task.Result!=1) throw new EndOfStreamException();
                if (one[0]=='\n') return b.ToString();
                // Only bytes 32 to 126 are accepted; 256 characters without a newline throws.
                if (one[0]<32 || one[0]>126) throw new InvalidDataException();
                b.Append((char)one[0]);
            }
            throw new InvalidDataException("Ongeldige lokale beheeropdracht.");
        }
    }
}
