/*
 * Parses the leading command-line options into static fields of Arg, which the rest of the program
 * reads as its settings. bGetArguments walks sArgs from nArg, taking each token that starts with
 * "-" along with any values it needs. It stops at the first other token and leaves nArg on it, so
 * the caller can treat the remaining tokens as file names. Options take effect in order: a later
 * option overrides an earlier one, and -n or -c only affect tokens after them. bTerminate tells
 * the caller whether to stop after parsing.
 */
using System;
using System.Reflection;

namespace FileHash {
    static class Arg {
        /// <summary>
        /// Returns false if any option was rejected. An early false return leaves bTerminate at its
        /// current value, which starts true, so the caller stops. bTerminate becomes false only
        /// when the loop runs out of options. With bContinue set, a bad option is reported and
        /// makes the result false, but parsing goes on.
        /// </summary>
        internal static bool bGetArguments(string[] sArgs, ref int nArg) {
            bool   bError   = false;
            while (nArg < sArgs.Length) {
                string sArg     = sArgs[nArg];
                // The lowered copy makes matching case-insensitive, so "-SHA256" matches
                // "-sha256". The original text is kept for error messages.
                string sArgLwr  = sArg.ToLower();
                // The first token without a leading "-" ends the options, and nArg stays on it as
                // the first file name.
                if (!sArg.StartsWith("-")) {
                    break;
                }
                switch (sArgLwr) {
                case "-md5":
                    bMD5 = true;
                    break;
                case "-sha1":
                case "-sha-1":
                    bSHA1 = true;
                    break;
                case "-sha256":
                case "-sha-256":
                    bSHA256 = true;
                    break;
                case "-sha384":
                case "-sha-384":
                    bSHA384 = true;
                    break;
                case "-sha512":
                case "-sha-512":
                    bSHA512 = true;
                    break;
                case "-ripemd160":
                case "-ripemd-160":
                    bRIPEMD160 = true;
                    break;
                case "-p":
                case "-printname":
                    bPrintName = true;
                    break;
                case "-c":
                case "-continue":
                    bContinue = true;
                    break;
                case "-s":
                case "-stdin":
                case "-standardinput":
                    // -s and -i exclude each other and the last one given wins: -s clears
                    // sInputFile, and -i clears bStdIn.
                    bStdIn = true;
                    sInputFile = null;
                    break;
                case "-i":
                case "-inputfile":
                    // The pre-increment consumes the value token. If no value is left, nArg is
                    // already past the end, so the nArg++ after the switch ends the loop.
                    if (++nArg >= sArgs.Length) {
                        bError = true;
                        if (!bNoError) {
                            Console.Error.WriteLine("{0} には値(ファイルのパス)が必要です。", sArg);
                        }
                        if (!bContinue) {
                            return false;
                        } else {
                            break;
                        }
                    } else {
                        sInputFile = sArgs[nArg];
                        // Existence is checked here. With bContinue set, a missing path is still
                        // stored and bStdIn is still cleared.
                        if (!System.IO.File.Exists(sInputFile)) {
                            bError = true;
                            if (!bNoError) {
                                Console.Error.WriteLine("{0} で指定されたファイルが見つかりません。ファイル: {1}", sArg, sInputFile);
                            }
                            if (!bContinue) {
                                return false;
                            }
                        }
                        bStdIn = false;
                    }
                    break;
                case "-o":
                case "-outputfile":
                    if (++nArg >= sArgs.Length) {
                        bError = true;
                        if (!bNoError) {
                            Console.Error.WriteLine("{0} には値(ファイルのパス)が必要です。", sArg);
                        }
                        if (!bContinue) {
                            return false;
                        } else {
                            break;
                        }
                    } else {
                        sOutputFile = sArgs[nArg];
                    }
                    break;
                case "-a":
                case "-ansi":
                    // These set the encoding Main uses to open the -i and -o files. Without them,
                    // the UTF8 default stays.
                    oEncoding = System.Text.Encoding.Default;
                    break;
                case "-u":
                case "-unicode":
                    oEncoding = System.Text.Encoding.Unicode;
                    break;
                case "-n":
                case "-noerror":
                    bNoError = true;
                    break;
                case "-e":
                case "-errorout":
                    bErrorOut = true;
                    break;
                case "-l":
                case "-lowercase":
                    bLowerCase = true;
                    break;
                case "-t":
                case "-timeout":
                    if (++nArg >= sArgs.Length) {
                        bError = true;
                        if (!bNoError) {
                            Console.Error.WriteLine("{0} には値(タイムアウト値ミリ秒)が必要です。", sArg);
                        }
                        if (!bContinue) {
                            return false;
                        } else {
                            break;
                        }
                    } else {
                        int nValue;
                        // Text that is not a number becomes -1, so it fails the range check. The
                        // accepted range is 1 to 86,400,000 ms (24 hours). If the value is
                        // rejected and parsing continues, the previous nTimeout is kept.
                        if (!int.TryParse(sArgs[nArg], out nValue)) {
                            nValue = -1;
                        }
                        if (nValue <= 0 || nValue > 86400000) {
                            bError = true;
                            if (!bNoError) {
                                Console.Error.WriteLine("{0} の値が不正です。{1}", sArg, sArgs[nArg]);
                            }
                            if (!bContinue) {
                                return false;
                            }
                        } else {
                            nTimeout = nValue;
                        }
                    }
                    break;
                case "-b":
                case "-buffersize":
                    if (++nArg >= sArgs.Length) {
                        bError = true;
                        if (!bNoError) {
                            Console.Error.WriteLine("{0} には値(KB)が必要です。", sArg);
                        }
                        if (!bContinue) {
                            return false;
                        } else {
                            break;
                        }
                    } else {
                        int nValue;
                        if (!int.TryParse(sArgs[nArg], out nValue)) {
                            nValue = -1;
                        }
                        // The accepted range is 1 to 1,048,576 KB, so Main's byte buffer is at
                        // most 1 GiB.
                        if (nValue <= 0 || nValue > 1048576) {
                            bError = true;
                            if (!bNoError) {
                                Console.Error.WriteLine("{0} の値が不正です。{1}", sArg, sArgs[nArg]);
                            }
                            if (!bContinue) {
                                return false;
                            }
                        } else {
                            nBufferSizeK = nValue;
                        }
                    }
                    break;
                case "-cn":
                case "-comparenoout":
                    bNoCompOut = true;
                    // Sets the quiet flag, then shares the compare handling below.
                    goto case "-comp";
                case "-com":
                case "-comp":
                case "-compare":
                    // Two tokens must follow the option. For ["-comp","a","b"] with nArg 0, 0+2 <
                    // 3 passes; for ["-comp","a"] it fails.
                    if (nArg + 2 >= sArgs.Length) {
                        bError = true;
                        if (!bNoError) {
                            Console.Error.WriteLine("{0} には値(ファイル名)が 2つ必要です。", sArg);
                        }
                        if (!bContinue) {
                            return false;
                        } else {
                            break;
                        }
                    }
                    sFileA = sArgs[++nArg];
                    sFileB = sArgs[++nArg];
                    // A missing compare file returns false even when bContinue is set.
                    if (!System.IO.File.Exists(sFileA)) {
                        if (!bNoError) {
                            Console.Error.WriteLine("ファイルが見つかりません。{0}", sFileA);
                        }
                        return false;
                    }
                    if (!System.IO.File.Exists(sFileB)) {
                        if (!bNoError) {
                            Console.Error.WriteLine("ファイルが見つかりません。{0}", sFileB);
                        }
                        return false;
                    }
                    break;
                case "-m":
                case "-mutex":
                    bMutex = true;
                    break;
                case "-q":
                case "-quick":
                    bQuick = true;
                    break;
                case "-h":
                case "-help":
                case "/h":
                case "/help":
                    // Prints usage with the executable's file name and the assembly version. It
                    // then sets bTerminate so Main exits; the return value still reflects errors
                    // in earlier options.
                    string sVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    Console.WriteLine(
                        "FileHash Version {1}  使い方: \n" +
                        "ハッシュ計算： {0} [-Options] [file0 [file1 [...]]]\n" +
                        "内容比較: {0} [-Options] -C[ompare] fileA fileB\n" +
                        "-Options: -MD5, -SHA1, -SHA256, -SHA384, -SHA512, -RIPEMD160,\n" +
                        "    -P[rintName], -S[tdin], -N[oError], -C[ontinue], -I[nputFile] file,\n" +
                        "    -O[utputFile] file, -U[nicode], -A[NSI], -L[owerCase], -T[imeout] msec,\n" +
                        "    -M[utex], -Q[uick] -B[ufferSize] kbyte, -H[elp]",
                        System.IO.Path.GetFileName(Environment.GetCommandLineArgs()[0]), sVersion);
                    bTerminate = true;
                    return !bError;
                default:
                    bError = true;
                    if (!bNoError) {
                        Console.Error.WriteLine("指定されたオプションは、定義されていません。{0}", sArg);
                    }
                    if (!bContinue) {
                        return false;
                    }
                    break;
                }
                // Moves past the option, or past its last value.
                nArg++;
            }
            // Only a normal end of the options lets Main go on to hash or compare.
            bTerminate = false;
            return !bError;
        }
        /// <summary>
        /// The six algorithm flags. If none is set, Main turns on SHA-1.
        /// </summary>
        internal static bool        bMD5        = false;
        internal static bool        bSHA1       = false;
        internal static bool        bSHA256     = false;
        internal static bool        bSHA384     = false;
        internal static bool        bSHA512     = false;
        internal static bool        bRIPEMD160  = false;
        internal static bool        bPrintName  = false;
        internal static bool        bLowerCase  = false;
        internal static bool        bContinue   = false;
        /// <summary>
        /// Together with sInputFile, this chooses where Main reads file names from. An empty
        /// sInputFile means no list file.
        /// </summary>
        internal static bool        bStdIn      = false;
        internal static string      sInputFile  = "";
        internal static string      sOutputFile = "";
        internal static System.Text.Encoding oEncoding  = System.Text.Encoding.UTF8;
        /// <summary>
        /// Milliseconds to wait for each line of standard input. The default of 300,000 is 5
        /// minutes.
        /// </summary>
        internal static int         nTimeout    = 300000;
        /// <summary>
        /// Buffer size in KB; Main multiplies it by 1024.
        /// </summary>
        internal static int         nBufferSizeK =  8;
        internal static bool        bNoError    = false;
        /// <summary>
        /// Starts true, so an early failure in parsing makes Main exit.
        /// </summary>
        internal static bool        bTerminate  = true;
        /// <summary>
        /// A non-empty sFileA switches Main into comparison mode.
        /// </summary>
        internal static string      sFileA      = "";
        internal static string      sFileB      = "";
        internal static bool        bErrorOut   = false;
        internal static bool        bNoCompOut  = false;
        internal static bool        bMutex      = false;
        internal static bool        bQuick      = false;
    }
}
