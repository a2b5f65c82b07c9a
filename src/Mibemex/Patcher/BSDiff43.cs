/*
 * Builds and applies binary patches in a bzip2-compressed format: a 32-byte header of magic and
 * lengths, followed by compressed control, diff and extra blocks. CreatePatch reads both files
 * whole and emits one control triple covering the whole new file. ApplyPatch streams the three
 * blocks back through separate decompressors and rebuilds the new file on disk. Header and control
 * integers are written by WriteInt64 and read by ReadInt64. Diff bytes stored as new minus old are
 * undone by adding old back modulo 256.
 */
using System;
using Ionic.BZip2;
using System.IO;

namespace Mibemex.Patcher {
    internal class BSDiff43 {
        /// <summary>
        /// CreatePatch writes these as the first eight header bytes; ApplyPatch instead checks
        /// those bytes by comparing a numeric constant with ReadInt64's result.
        /// </summary>
        static char[] HEADER_MAGIC = { 'B', 'S', 'D', 'I', 'F', 'F', '4', '0' };


        /*
            File format:
				0	8	"BSDIFF40"
				8	8	length of bzip2ed ctrl block
				16	8	length of bzip2ed diff block
				24	8	length of new file
				32	??	bzip2ed ctrl block
				??	??	bzip2ed diff block
				??	??	bzip2ed extra block
        */
        public static bool ApplyPatch(string oldfile, string newfile, string patchfile) {
            // Each call overwrites a text log named by appending .log to the patch path, recording
            // the header lengths and every control triple and block placement.
            using (StreamWriter logFile = new StreamWriter (new FileStream (patchfile + ".log", FileMode.Create))) {
                byte[] header = new byte[32];
                byte[] buf = new byte[8];
                byte[] diffbytes;
                byte[] readbuf;

                long[] ctrl = new long[3];
                long oldpos, newpos, i;
                long ctrllen, datalen;
                long newsize;


                // The header gets its own short-lived stream; only the three lengths read from it
                // carry over to position the block readers below.
                using (Stream f = File.OpenRead(patchfile)) {
                    if (f.Read(header, 0, 32) < 32) {
                        throw new InvalidOperationException("Corrupt patch");
                    }

                    //check for magic       
                    if (ReadInt64(header, 0) != 3473478480300364610) {
                        Log.Debug(System.Text.Encoding.ASCII.GetString(header, 0, 8) + " == " + ReadInt64(header, 0).ToString());
                        throw new InvalidOperationException("Corrupt patch");
                    }

                    //read lengths 
                    ctrllen = ReadInt64(header, 8);
                    datalen = ReadInt64(header, 16);
                    newsize = ReadInt64(header, 24);

                    logFile.Write("ControlLength=" + ctrllen + "\n");
                    logFile.Write("DiffLength=" + datalen + "\n");
                    logFile.Write("FinishedLength=" + newsize + "\n");

                    // Negative lengths are refused here, before they can set stream positions or
                    // the output length.
                    if (ctrllen < 0 || datalen < 0 || newsize < 0) {
                        throw new InvalidOperationException("Corrupt patch");
                    }
                }

                // The patch is opened three times so each compressed block has its own position
                // and decompressor; the blocks are consumed in step, one triple at a time, which a
                // single stream could not interleave.
                using (Stream ctrlFile = File.OpenRead(patchfile), diffFile = File.OpenRead(patchfile), extraFile = File.OpenRead(patchfile), oldStream = File.OpenRead(oldfile), newStream = File.OpenWrite(newfile)) {
                    // Block offsets follow the header layout: with ctrllen 40 and datalen 100,
                    // diff starts at 72 and extra at 172.
                    ctrlFile.Position = 32;
                    diffFile.Position = 32 + ctrllen;
                    extraFile.Position = 32 + ctrllen + datalen;

                    // File.OpenWrite does not truncate, so this fixes the output at exactly
                    // newsize bytes even when a longer file already exists there.
                    newStream.SetLength(newsize);

                    using (BZip2InputStream ctrlBZ2 = new BZip2InputStream(ctrlFile), diffBZ2 = new BZip2InputStream(diffFile), extraBZ2 = new BZip2InputStream(extraFile)) {
                            oldpos = 0;
                            newpos = 0;

                            // Each pass consumes one triple: ctrl[0] diff bytes added to old data,
                            // then ctrl[1] literal extra bytes, then an old-file jump of ctrl[2];
                            // the loop stops once newpos reaches newsize.
                            while (newpos < newsize) {

                                #region control data processing
                                for (i = 0; i <= 2; ++i) {
                                    long newbytes = ctrlBZ2.Read(buf, 0, 8);
                                    if (newbytes < 8) {
                                        throw new InvalidOperationException("Corrupt patch");
                                    }
                                    ctrl[i] = (int)ReadInt64(buf, 0);
                                }

                                logFile.Write(string.Format("INSTRUCTION: ({0},{1},{2})\n", ctrl[0], ctrl[1], ctrl[2]));

                                // Checked before any diff byte is read, so a triple can never
                                // write past the length set above.
                                if (ctrl[0] < 0 || newpos + ctrl[0] > newsize) {
                                    throw new InvalidOperationException("Corrupt patch");
                                }

                                logFile.Write(string.Format("READ DIFF @ {0} -> new[{1}]\n", ctrl[0], newpos));
                                #endregion control data processing

                                #region diff data processing
                                if (ctrl[0] != 0) {
                                    diffbytes = new byte[ctrl[0]];//(int)-> danger!

                                    Int64 newbytes = diffBZ2.Read(diffbytes, 0, (int)(ctrl[0]));
                                    if (newbytes < ctrl[0]) {
                                        throw new InvalidOperationException("Corrupt patch");
                                    }

                                    /* Add old data to diff string; old bytes outside the old file count as 0 */
                                    {
                                        byte[] old = new byte[ctrl[0]];//(int)-> danger!
                                        // skip counts leading bytes that fall before the old
                                        // file's start; with oldpos -3 and ctrl[0] 10, skip is 3
                                        // and seven bytes are read from position 0 into old[3..9],
                                        // leaving old[0..2] zero.
                                        long skip = Math.Min(Math.Max(-oldpos, 0), ctrl[0]);
                                        oldStream.Position = oldpos + skip;
                                        // A short read near the old file's end leaves the tail of
                                        // old zero, so those diff bytes pass through unchanged.
                                        oldStream.Read(old, (int)skip, (int)(ctrl[0] - skip));
                                        int diffByte = -1;
                                        int oldByte = -1;
                                        try {
                                            for (i = 0; i < ctrl[0]; ++i) {
                                                diffByte = diffbytes[i];
                                                oldByte = old[i];


                                                // This is addition modulo 256: for sums 256 to 510,
                                                // (sum - 1) % 255 equals sum - 256, so 200 + 100 =
                                                // 300 gives 299 % 255 = 44, the same as 300 - 256.
                                                // It undoes CreatePatch's wrapped subtraction.
                                                if (diffByte + oldByte > 255) {
                                                    diffbytes[i] = (byte)((diffByte + oldByte - 1) % 255);
                                                } else {
                                                    diffbytes[i] = (byte)(diffByte + oldByte);
                                                }
                                            }
                                        } catch (OverflowException e) {
                                            Log.Error(String.Format("Tried to add {0} to {1}.\n{2}", oldByte, diffByte, e.ToString()));
                                            throw new InvalidOperationException("Corrupt patch");
                                        }

                                        /* Write diff data */
                                        newStream.Position = newpos;
                                        // Because newpos advances by exactly what each write
                                        // covers, the diff and extra writes of successive triples
                                        // fill the new file front to back without gaps.
                                        newStream.Write(diffbytes, 0, (int)(ctrl[0]));
                                    }
                                }

                                newpos = newpos + ctrl[0];
                                // oldpos moves with newpos across the diff region, so the next
                                // diff region continues reading old data from here unless ctrl[2]
                                // shifts it.
                                oldpos = oldpos + ctrl[0];
                                #endregion diff data processing

                                #region extra data processing

                                // Same bound as for the diff length, now measured from the
                                // advanced newpos.
                                if (ctrl[1] < 0 || newpos + ctrl[1] > newsize) {
                                    throw new InvalidOperationException("Corrupt patch");
                                }

                                logFile.Write(string.Format("READ EXTRA @ {0} -> new[{1}]\n", ctrl[1], newpos));

                                /* Read extra block */
                                if (ctrl[1] != 0) {
                                    readbuf = new byte[ctrl[1]];//(int)-> danger!

                                    // Extra bytes are copied verbatim with no old data added; this
                                    // is where content absent from the old file enters.
                                    Int64 newbytes = extraBZ2.Read(readbuf, 0, (int)(ctrl[1]));
                                    if (newbytes < ctrl[1]) {
                                        throw new InvalidOperationException("Corrupt patch");
                                    }

                                    /* Write extra block */
                                    newStream.Position = newpos;
                                    newStream.Write(readbuf, 0, (int)(ctrl[1]));
                                }

                                newpos = newpos + ctrl[1];
                                // ctrl[2] is the only seek within the old file and is not
                                // range-checked, so oldpos can go below zero; the skip logic above
                                // handles that case.
                                oldpos = oldpos + ctrl[2];
                                #endregion
                            }
                    }
                }
            }

            // Every failure leaves by exception, so reaching here means all triples passed their
            // checks and the result is always true.
            return true;
        }

        /// <summary>
        /// Makes the plainest valid patch that ApplyPatch reads: one control triple, a byte-wise
        /// new-minus-old diff over the length both files share, and the rest of the new file as
        /// extra data.
        /// </summary>
        public static byte[] CreatePatch(string oldfile, string newfile) {
            byte[] oldData = File.ReadAllBytes(oldfile);
            byte[] newData = File.ReadAllBytes(newfile);
            // shared is the length both files have: old 10 bytes and new 14 give the triple (10,
            // 4, 0) and four extra bytes, while old 14 and new 10 give (10, 0, 0) and an empty
            // extra block.
            int shared = Math.Min(oldData.Length, newData.Length);

            byte[] ctrl = new byte[24];
            WriteInt64(shared, ctrl, 0);
            WriteInt64(newData.Length - shared, ctrl, 8);
            // A zero seek suffices because the single triple ends the new file, so ApplyPatch's
            // loop stops after it.
            WriteInt64(0, ctrl, 16);

            byte[] diff = new byte[shared];
            for (int i = 0; i < shared; ++i) {
                // Subtraction wraps in the byte cast: new 5 and old 250 give (byte)(-245) = 11,
                // and ApplyPatch turns 11 + 250 = 261 into 260 % 255 = 5.
                diff[i] = (byte)(newData[i] - oldData[i]);
            }
            byte[] extra = new byte[newData.Length - shared];
            Array.Copy(newData, shared, extra, 0, extra.Length);

            byte[] ctrlBZ2 = Compress(ctrl);
            byte[] diffBZ2 = Compress(diff);
            byte[] extraBZ2 = Compress(extra);

            // The header holds the compressed sizes of control and diff so ApplyPatch can locate
            // each block; the extra block runs to the end and needs no stored length.
            byte[] header = new byte[32];
            for (int i = 0; i < HEADER_MAGIC.Length; ++i) {
                header[i] = (byte)HEADER_MAGIC[i];
            }
            WriteInt64(ctrlBZ2.Length, header, 8);
            WriteInt64(diffBZ2.Length, header, 16);
            WriteInt64(newData.Length, header, 24);

            using (MemoryStream patch = new MemoryStream()) {
                patch.Write(header, 0, header.Length);
                patch.Write(ctrlBZ2, 0, ctrlBZ2.Length);
                patch.Write(diffBZ2, 0, diffBZ2.Length);
                patch.Write(extraBZ2, 0, extraBZ2.Length);
                return patch.ToArray();
            }
        }

        private static byte[] Compress(byte[] data) {
            using (MemoryStream compressed = new MemoryStream()) {
                // The true argument keeps the MemoryStream open after the bzip2 stream is
                // disposed; disposing first flushes the final compressed block, so ToArray below
                // sees complete data.
                using (BZip2OutputStream bz2 = new BZip2OutputStream(compressed, true)) {
                    bz2.Write(data, 0, data.Length);
                }
                return compressed.ToArray();
            }
        }

        // Lengths are never negative, so the sign bit that ReadInt64 reads stays clear.
        private static void WriteInt64(long y, byte[] buf, Int32 offset) {
            for (int i = 0; i < 8; ++i) {
                // Little-endian: byte i holds bits 8i to 8i+7, so 300 becomes 2C 01 followed by
                // six zero bytes.
                buf[offset + i] = (byte)(y >> (8 * i));
            }
        }

        private static Int64 ReadInt64(byte[] buf, Int32 offset) {
            // Reads sign-magnitude, not two's complement: the low 63 bits form the magnitude,
            // built from the top byte down, and bit 63 marks a negative value, so 05 00 00 00 00
            // 00 00 80 reads as -5.
            long y = (buf[offset + 7] & 0x7F);
            for (int i = 6; i >= 0; --i) {
                y = y * 256 + buf[offset + i];
            }

            if ((buf[offset + 7] & 0x80) != 0) {
                y = -y;
            }

            return y;
        }
    }
}
