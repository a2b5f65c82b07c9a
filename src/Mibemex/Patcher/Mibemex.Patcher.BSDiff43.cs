using System;
using Ionic.BZip2;
using System.IO;

namespace Mibemex.Patcher {
    internal class BSDiff43 {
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
            using (StreamWriter logFile = new StreamWriter (new FileStream (patchfile + ".log", FileMode.Create))) {
                byte[] header = new byte[32];
                byte[] buf = new byte[8];
                byte[] diffbytes;
                byte[] readbuf;

                long[] ctrl = new long[3];
                long oldpos, newpos, i;
                long ctrllen, datalen;
                long newsize;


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

                    if (ctrllen < 0 || datalen < 0 || newsize < 0) {
                        throw new InvalidOperationException("Corrupt patch");
                    }
                }

                using (Stream file = File.OpenRead(patchfile), fs = File.OpenRead(patchfile), extraFile = File.OpenRead(patchfile), oldStream = File.OpenRead(oldfile), newStream = File.OpenWrite(newfile)) {
                    file.Position = 32;
                    fs.Position = 32 + ctrllen;
                    extraFile.Position = 32 + ctrllen + datalen;

                    long oldsize = oldStream.Length;

                    newStream.SetLength(newsize);

                    using (BZip2InputStream ctrlBZ2 = new BZip2InputStream(file), diffBZ2 = new BZip2InputStream(fs), readBZ2 = new BZip2InputStream(extraFile)) {
                            oldpos = 0;
                            newpos = 0;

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

                                    /* Add old data to diff string */
                                    {
                                        if (oldpos >= 0 && (oldpos + ctrl[0] - 1) < oldsize) {
                                            byte[] old = new byte[ctrl[0]];//(int)-> danger!
                                            oldStream.Position = oldpos;
                                            oldStream.Read(old, 0, (int)ctrl[0]);
                                            int moo = -1;
                                            int oink = -1;
                                            try {
                                                for (i = 0; i < ctrl[0]; ++i) {
                                                    moo = diffbytes[i];
                                                    oink = old[i];


                                                    if (moo + oink > 255) {
                                                        diffbytes[i] = (byte)((moo + oink - 1) % 255);
                                                    } else {
                                                        diffbytes[i] = (byte)(moo + oink);
                                                    }
                                                }
                                            } catch (OverflowException e) {
                                                Log.Error(String.Format("Tried to add {0} to {1}.\n{2}", oink, moo, e.ToString()));
                                                throw new InvalidOperationException("Corrupt patch");
                                            }

                                            /* Write diff data */
                                            newStream.Position = newpos;
                                            newStream.Write(diffbytes, 0, (int)(ctrl[0]));
                                        }
                                    }
                                }

                                newpos = newpos + ctrl[0];
                                oldpos = oldpos + ctrl[0];
                                #endregion diff data processing

                                #region extra data processing

                                if (ctrl[1] < 0 || newpos + ctrl[1] > newsize) {
                                    throw new InvalidOperationException("Corrupt patch");
                                }

                                logFile.Write(string.Format("READ EXTRA @ {0} -> new[{1}]\n", ctrl[1], newpos));

                                /* Read extra block */
                                if (ctrl[1] != 0) {
                                    readbuf = new byte[ctrl[1]];//(int)-> danger!

                                    Int64 newbytes = readBZ2.Read(readbuf, 0, (int)(ctrl[1]));
                                    if (newbytes < ctrl[1]) {
                                        throw new InvalidOperationException("Corrupt patch");
                                    }

                                    /* Write extra block */
                                    newStream.Position = newpos;
                                    newStream.Write(readbuf, 0, (int)(ctrl[1]));
                                }

                                newpos = newpos + ctrl[1];
                                oldpos = oldpos + ctrl[2];
                                #endregion
                            }
                    }
                }
            }

            return true;
        }

        private static Int64 ReadInt64(byte[] buf, Int32 offset) {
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
