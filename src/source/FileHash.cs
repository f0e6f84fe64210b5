/*
 * Hashes files, or compares two files byte by byte, using the settings that Arg.bGetArguments
 * leaves in Arg. Main takes file names from standard input, from lines of an input file, or from
 * the tokens after the options. It reads each file in blocks and feeds full blocks to each
 * selected algorithm, then writes one line of hex digests per file. In compare mode CompareFile
 * runs instead and ends the process itself. The static reader, writers, timer and mutex handle are
 * shared with CloseResource and the timeout handler.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Timers;
using System.Runtime.InteropServices;

namespace FileHash {
    class Program {
        private const int cnTimeout   = 600000;
        private const int cnBuffSizeK =      8;
        /// <summary>
        /// Prefix for error lines written to the result output under -e, so they can be told apart
        /// from hash lines.
        /// </summary>
        private const string csErId   = "*";
        private const string csMutexName = "FileHash Control";
        /// <summary>
        /// Quick-mode prefix, followed by the buffer size in KB, for example "%8".
        /// </summary>
        private const string csQuick  = "%";

        /// <summary>
        /// Created only in standard-input mode; it fires OnTimeoutEvent when a ReadLine waits too
        /// long.
        /// </summary>
        private static System.Timers.Timer oTimer;
        private static TextReader          oInput     = null;
        private static TextWriter          oOutput    = null;
        private static TextWriter          oErrorOut  = null;
        /// <summary>
        /// Win32 handle opened under -m and closed by CloseResource.
        /// </summary>
        private static IntPtr              hMutex     = IntPtr.Zero;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenMutex(uint dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hHandle);

        /// <summary>
        /// 終了コード
        /// </summary>
        private enum eExit {
            /// <summary>
            /// Cancel is turned into Success before Main returns. Same and Different only come from
            /// CompareFile through Environment.Exit.
            /// </summary>
            Success         = 0,
            ArgumentError   = 1,
            Timeout         = 2,
            FileNotFound    = 3,
            CanNotOpen      = 4,
            CanNotRead      = 5,
            CanNotWrite     = 6,
            CanNotFlush     = 7,
            Same            = 8,
            Different       = 9,
            Mutex           = 10,
            Cancel          = 11
        }

        private static int Main(string[]  sArgs) {
            eExit     oRet      = eExit.Success;
            string    sError    = "";
            int       nArg      = 0;
            bool      bArgOk    = Arg.bGetArguments(sArgs, ref nArg);
            // Covers help output and rejected options.
            if (Arg.bTerminate) {
                if (!bArgOk) {
                    return (int)eExit.ArgumentError;
                } else {
                    return (int)eExit.Success;
                }
            }
            int       nBufferSize  = Arg.nBufferSizeK * 1024;
            // For example, 8 KB gives a buffer of 8192 bytes and the mark "%8".
            string    sQuickMark   = csQuick + Arg.nBufferSizeK.ToString();
            if (!Arg.bMD5 && !Arg.bSHA1 && !Arg.bSHA256 && !Arg.bSHA384 && !Arg.bSHA512 && !Arg.bRIPEMD160) {
                Arg.bSHA1 = true;
            }
            MD5       oMD5Hash     = null;
            SHA1      oSHA1Hash    = null;
            SHA256    oSHA256Hash  = null;
            SHA384    oSHA384Hash  = null;
            SHA512    oSHA512Hash  = null;
            RIPEMD160 oRIPEMD160   = null;
            // AutoReset false makes the timer fire at most once per Start.
            if (Arg.bStdIn) {
                oInput = Console.In;
                oTimer = new System.Timers.Timer();
                oTimer.Elapsed += new ElapsedEventHandler(OnTimeoutEvent);
                oTimer.AutoReset = false;
            } else if (Arg.sInputFile != "") { 
                try {
                    oInput = new StreamReader(Arg.sInputFile, Arg.oEncoding);
                } catch(Exception oEx) {
                    if (!Arg.bNoError) {
                        Console.Error.WriteLine("入力ファイルを開けません。{0}", oEx.Message);
                    }
                    return (int)eExit.ArgumentError;
                }
            }
            if (Arg.sOutputFile != "") { 
                try {
                    oOutput = new StreamWriter(Arg.sOutputFile, false, Arg.oEncoding);
                } catch(Exception oEx) {
                    if (!Arg.bNoError) {
                        Console.Error.WriteLine("出力ファイルを開けません。{0}", oEx.Message);
                    }
                    return (int)eExit.ArgumentError;
                }
            } else {
                oOutput = Console.Out;
            }
            // With -e, error messages go to the same writer as the results.
            if (Arg.bErrorOut) {
                oErrorOut = oOutput;
            } else {
                oErrorOut = Console.Error;
            }
            if (Arg.bMutex) {
                // 0x100000 is the Win32 SYNCHRONIZE right, enough to wait on the mutex. The mutex
                // must already exist under csMutexName; otherwise the run ends with exit code 10.
                hMutex = OpenMutex(0x100000, false, csMutexName);
                if (hMutex == IntPtr.Zero) {
                    if (!Arg.bNoError) {
                        oErrorOut.WriteLine("OpenMutex() {0}", Marshal.GetLastWin32Error().ToString());
                    }
                    oRet = eExit.Mutex;
                    return (int)oRet;
                }
            }
            // CompareFile ends the process through Environment.Exit, so the hashing loop never
            // runs in compare mode.
            if (Arg.sFileA != "") {
                CompareFile(nBufferSize);
            }
            while (oRet == eExit.Success) {
                if (Arg.bStdIn) {
                    // The timer covers only the wait in ReadLine and is restarted for each line.
                    oTimer.Interval = Arg.nTimeout;
                    oTimer.Start();
                }
                string sTargetFile;
                if (oInput != null) {
                    sTargetFile = oInput.ReadLine();
                    if (Arg.bStdIn) {
                        oTimer.Stop();
                    }
                } else {
                    if (nArg >= sArgs.Length) {
                        break;
                    }
                    sTargetFile = sArgs[nArg++];
                }
                // End of input (null) or a blank line ends the list of files.
                if (string.IsNullOrEmpty(sTargetFile)) {
                    break;
                }
                if (!File.Exists(sTargetFile)) {
                    if (Arg.bErrorOut) {
                        oOutput.WriteLine("{0}見つかりません。{1}", csErId, sTargetFile);
                    } else if (!Arg.bNoError) {
                        oErrorOut.WriteLine("ファイルが見つかりません。{0}", sTargetFile);
                    }
                    // With -c the file is skipped; otherwise the run ends with exit code 3.
                    if (Arg.bContinue) {
                        continue;
                    } else {
                        oRet = eExit.FileNotFound;
                        break;
                    }
                }
                // New hash objects are created for each file, because HashFinalResult clears them
                // after use.
                if (Arg.bMD5) {
                    oMD5Hash = MD5.Create();
                }
                if (Arg.bSHA1) {
                    oSHA1Hash = SHA1.Create();
                }
                if (Arg.bSHA256) {
                    oSHA256Hash = SHA256.Create();
                }
                if (Arg.bSHA384) {
                    oSHA384Hash = SHA384.Create();
                }
                if (Arg.bSHA512) {
                    oSHA512Hash = SHA512.Create();
                }
                if (Arg.bRIPEMD160) {
                    oRIPEMD160 = RIPEMD160.Create();
                }
                FileStream oFStream;
                try {
                    oFStream = new FileStream(sTargetFile, FileMode.Open, FileAccess.Read);
                } catch(Exception oEx) {
                    if (Arg.bErrorOut) {
                        oOutput.WriteLine("{0}開けません。{1}", csErId, sTargetFile);
                    } else if (!Arg.bNoError) {
                        oErrorOut.WriteLine("ファイルを開けません。{0} {1}", oEx.Message, sTargetFile);
                    }
                    if (Arg.bContinue) {
                        continue;
                    } else {
                        oRet = eExit.CanNotOpen;
                        break;
                    }
                }
                BinaryReader oBReader = new BinaryReader(oFStream);
                byte[] bBytes = null;
                // Reads until a short block arrives. Full blocks go to TransformBlock, and the
                // first short block, which may be empty, stays in bBytes for TransformFinalBlock.
                // For a 20 KB file with an 8 KB buffer, blocks of 8192 and 8192 bytes are
                // transformed and 4096 bytes are final. For 16 KB, the final block is empty.
                while (true) {
                    if (Arg.bMutex) {
                        // Polls with a zero timeout. 258 (WAIT_TIMEOUT) means another owner still
                        // holds the mutex, so hashing continues. 0 means this process obtained it,
                        // which is treated as a cancel request and reported as success. Any other
                        // code is a mutex error.
                        uint    nCode = WaitForSingleObject(hMutex, 0);
                        if (nCode != 258) {
                            if (nCode == 0) {
                                oRet = eExit.Cancel;
                            } else {
                                if (!Arg.bNoError) {
                                    oErrorOut.WriteLine("WaitForSingleObject() Return: {0}", nCode.ToString("X"));
                                }
                                oRet = eExit.Mutex;
                            }
                            break;
                        }
                    }
                    if (!bReadBinary(oFStream, oBReader, nBufferSize, out bBytes, ref sError)) {
                        if (Arg.bErrorOut) {
                            oOutput.WriteLine("{0}読めません。{1} {2}", csErId, sError, sTargetFile);
                        } else if (!Arg.bNoError) {
                            oErrorOut.WriteLine("ファイルを読めません。{0} {1}", sError, sTargetFile);
                        }
                        // Both branches stop reading, but with -c bBytes is null, so the file is
                        // skipped below.
                        if (Arg.bContinue) {
                            break;
                        } else {
                            oRet = eExit.CanNotRead;
                            break;
                        }
                    }
                    // In quick mode only the first block is read, and it goes straight to the
                    // final step. Only the first nBufferSize bytes are hashed.
                    if (Arg.bQuick || bBytes.Length != nBufferSize) {
                        break;
                    }
                    if (Arg.bMD5) {
                        oMD5Hash.TransformBlock(bBytes, 0, nBufferSize, bBytes, 0);
                    }
                    if (Arg.bSHA1) {
                        oSHA1Hash.TransformBlock(bBytes, 0, nBufferSize, bBytes, 0);
                    }
                    if (Arg.bSHA256) {
                        oSHA256Hash.TransformBlock(bBytes, 0, nBufferSize, bBytes, 0);
                    }
                    if (Arg.bSHA384) {
                        oSHA384Hash.TransformBlock(bBytes, 0, nBufferSize, bBytes, 0);
                    }
                    if (Arg.bSHA512) {
                        oSHA512Hash.TransformBlock(bBytes, 0, nBufferSize, bBytes, 0);
                    }
                    if (Arg.bRIPEMD160) {
                        oRIPEMD160.TransformBlock(bBytes, 0, nBufferSize, bBytes, 0);
                    }
                }
                StringBuilder oResult = new StringBuilder();
                // A stream that is not at its end means only a prefix was hashed. For example, -q
                // on a 20 KB file with an 8 KB buffer puts "%8" before the digests. A stream
                // closed by bReadBinary has CanRead false, so this test is skipped.
                if (oFStream.CanRead && oFStream.Position != oFStream.Length) {
                    oResult.Append(sQuickMark);
                }
                oBReader.Close();
                oFStream.Close();
                // A mutex cancel, a mutex error or a read failure without -c stops the whole run,
                // and no line is written for the current file.
                if (oRet != eExit.Success) {
                    break;
                }
                if (bBytes == null) {  // 読めなかったファイルは飛ばして次へ
                    continue;
                }
                if (Arg.bMD5) {
                    HashFinalResult(oMD5Hash, bBytes, ref oResult);
                }
                if (Arg.bSHA1) {
                    HashFinalResult(oSHA1Hash, bBytes, ref oResult);
                }
                if (Arg.bSHA256) {
                    HashFinalResult(oSHA256Hash, bBytes, ref oResult);
                }
                if (Arg.bSHA384) {
                    HashFinalResult(oSHA384Hash, bBytes, ref oResult);
                }
                if (Arg.bSHA512) {
                    HashFinalResult(oSHA512Hash, bBytes, ref oResult);
                }
                if (Arg.bRIPEMD160) {
                    HashFinalResult(oRIPEMD160, bBytes, ref oResult);
                }
                if (Arg.bPrintName) {
                    oResult.Append(' ').Append(sTargetFile);
                }
                // One line per file: the digests in the fixed order MD5, SHA-1, SHA-256, SHA-384,
                // SHA-512, RIPEMD-160, separated by spaces, then the name if -p is set.
                oOutput.WriteLine(oResult.ToString());
            }
            // Runs on every exit from the loop, including Cancel.
            CloseResource(Arg.bStdIn);
            if (oRet == eExit.Cancel) {
                oRet = eExit.Success;
            }
            return (int)oRet;
        }
        /// <summary>
        /// ハッシュ計算結果を取得
        /// </summary>
        private static void HashFinalResult(HashAlgorithm oHash, byte[] bBytes, ref StringBuilder oResult) {
            // Finishes the hash with the last short block and appends two hex digits per byte,
            // uppercase unless -l is set. A space goes first unless the builder is empty, so a
            // quick mark is also followed by a space. Clear releases the object, so each instance
            // is used for one file only.
            string    sFmt    = Arg.bLowerCase ? "x2" : "X2";
            oHash.TransformFinalBlock(bBytes, 0, bBytes.Length);
            if (oResult.Length != 0) {
                oResult.Append(' ');
            }
            foreach (byte b in oHash.Hash) {
                oResult.Append(b.ToString(sFmt));
            }
            oHash.Clear();
        }

        /// <summary>
        /// リソースのクローズ
        /// </summary>
        private static void CloseResource(bool bTimer) {
            // bTimer is true only when the timer exists (standard-input mode). Under -e, oErrorOut
            // is the same writer as oOutput and is closed a second time.
            if (bTimer) {
                oTimer.Dispose();
            }
            if (hMutex != IntPtr.Zero) {
                CloseHandle(hMutex);
            }
            if (oInput != null) {
                oInput.Close();
            }
            oOutput.Close();
            oErrorOut.Close();
        }

        /// <summary>
        /// 指定したサイズ分のデータを読む
        /// </summary>
        /// <param name="oFileStream">読込むストリーム</param>
        /// <param name="oBReader">BinaryReader</param>
        /// <param name="nCount">読込むサイズ</param>
        /// <param name="bBytes">読込んだデータのバイト列</param>
        /// <param name="sError">エラー時のメッセージ</param>
        /// <returns>True: 成功 False: 失敗</returns>
        private static bool bReadBinary(FileStream oFileStream, BinaryReader oBReader, int nCount, out byte[] bBytes, ref string sError) {
            // ReadBytes returns fewer than nCount bytes only at the end of the stream, and an
            // empty array once the end is reached. On an exception both reader and stream are
            // closed, so the caller sees CanRead false and bBytes null.
            try {
                bBytes = oBReader.ReadBytes(nCount);
            } catch(Exception oEx) {
                sError = oEx.Message;
                bBytes = null;
                oBReader.Close();
                oFileStream.Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// 標準入力読込タイムアウト処理
        /// </summary>
        private static void OnTimeoutEvent(Object source, ElapsedEventArgs e) {
            // Runs on a timer thread while the main thread is blocked in ReadLine. It reports the
            // timeout, releases resources and ends the process with exit code 2.
            oTimer.Stop();
            if (!Arg.bNoError) {
                Console.Error.WriteLine("ファイル名入力待ちでタイムアウトです。{0}ミリ秒", oTimer.Interval);
            }
            oInput = null;  // 読込中の標準入力は閉じない(Close が ReadLine の終わりを待つため)
            CloseResource(true);
            Environment.Exit((int)eExit.Timeout);
        }

        /// <summary>
        /// ファイルを比較する
        /// </summary>
        /// <param name="nBufferSize">読込時のバッファサイズ</param>
        private static void CompareFile(int nBufferSize) {
            // The result starts as Different and becomes Same only when every block matches. Sizes
            // are compared first; files of different lengths are not read at all.
            eExit    oRet     = eExit.Different;
            int      nSame    = 0;
            int      nLen     = 0;
            bool     bSizeDiffers = false;
            string   sError   = "";
            string[] sFiles   = { Arg.sFileA, Arg.sFileB };
            FileInfo oFileA = new FileInfo(sFiles[0]);
            FileInfo oFileB = new FileInfo(sFiles[1]);
            bSizeDiffers = oFileA.Length != oFileB.Length;
            if (!bSizeDiffers) {
                FileStream[]   oFStreams  = new FileStream[2];
                BinaryReader[] oBReaders  = new BinaryReader[2];
                for (int i = 0; i < 2; i++) {
                    try {
                        oFStreams[i] = new FileStream(sFiles[i], FileMode.Open, FileAccess.Read);
                    } catch(Exception oEx) {
                        if (!Arg.bNoError) {
                            oErrorOut.WriteLine("ファイルを開けません。{0}", oEx.Message);
                        }
                        // The second file failed to open, so the first pair is closed before
                        // exiting with code 4.
                        if (i > 0) {
                            oBReaders[0].Close();
                            oFStreams[0].Close();
                        }
                        CloseResource(false);
                        Environment.Exit((int)eExit.CanNotOpen);
                    }
                    oBReaders[i] = new BinaryReader(oFStreams[i]);
                }
                byte[][] bBytes = new byte[2][];
                while (true) {
                    // This break leaves only the loop over the two files; the check below ends the
                    // outer loop.
                    for (int i = 0; i < 2; i++) {
                        if (!bReadBinary(oFStreams[i], oBReaders[i], nBufferSize, out bBytes[i], ref sError)) {
                            if (!Arg.bNoError) {
                                oErrorOut.WriteLine("ファイルを読めません。{0}", sError);
                            }
                            oRet = eExit.CanNotRead;
                            break;
                        }
                    }
                    if (oRet == eExit.CanNotRead) {
                        break;
                    }
                    bSizeDiffers = bBytes[0].Length != bBytes[1].Length;
                    // nLen counts the bytes read from each file and is the total reported when the
                    // files are the same.
                    nLen += bBytes[0].Length;
                    if (bSizeDiffers) {
                        break;
                    } else {
                        int nIdx;
                        // nIdx stops at the first differing index, or at the block length if the
                        // block matches.
                        for (nIdx = 0; nIdx < bBytes[0].Length; nIdx++) {
                            if (bBytes[0][nIdx] != bBytes[1][nIdx]) {
                                break;
                            }
                        }
                        // nSame counts equal bytes before the first difference. With a buffer of
                        // 8192 and the first block equal, a mismatch at index 100 of the second
                        // block gives nSame 8292 and reported position 8,293 (1-based).
                        nSame += nIdx;
                        if (nIdx >= bBytes[0].Length) {
                            // An equal full block leads to the next read. An equal short block,
                            // including the empty one after an exact multiple of the buffer, means
                            // the files are the same.
                            if (bBytes[0].Length == nBufferSize) {
                                continue;
                            } else {
                                oRet = eExit.Same;
                            }
                        }
                        break;
                    }
                }
                for (int i = 0; i < 2; i++) {
                    oBReaders[i].Close();
                    oFStreams[i].Close();
                }
            }
            // After CanNotRead, oInfo stays empty, so only exit code 5 reports the failure.
            StringBuilder oInfo = new StringBuilder();
            if (oRet == eExit.Same) {
                oInfo.Append("最初から ").Append(nLen.ToString("#,##0")).Append(" バイト目まで全て同じ内容です。");
            } else if (oRet == eExit.Different) {
                oInfo.Append("違うファイルです。");
                if (bSizeDiffers) {
                    oInfo.Append("ファイルサイズが違います。");
                } else {
                    oInfo.Append("バイト位置: ").Append((nSame + 1).ToString("#,##0"));
                }
            }
            if (Arg.bPrintName) {
                oInfo.Append("\n").Append(Arg.sFileA).Append("\n").Append(Arg.sFileB);
            }
            // -cn hides only the message; the exit code is still 8 or 9.
            if (oInfo.Length != 0 && !Arg.bNoCompOut) {
                oOutput.WriteLine(oInfo.ToString());
            }
            CloseResource(false);
            // The process ends here, so control never returns to Main.
            Environment.Exit((int)oRet);
        }
    }
}
