/*
 * Tests a command-line file hashing tool from outside by launching the built FileHash.exe under
 * mono with real arguments and redirected standard streams, then comparing exit code, stdout and
 * stderr with values computed in-process. Every test writes its inputs into a fresh temp folder
 * that is the child's working directory, so bare file names resolve there. The two Run overloads
 * are the only path to the child. The mutex test also shares a fixed lock-file path with a
 * separately started flock process and must hold that lock before the second run.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace FileHash.Tests;

// Each test starts the built FileHash.exe under mono, as users run it, in a temp folder of its own.
public class FileHashTests : IDisposable {
    /// <summary>
    /// Fixed path outside the temp folder, so it outlives each test; the mutex test deletes it
    /// first and flock recreates it.
    /// </summary>
    private const string csMutexFile = "/tmp/FileHash Control";
    private static readonly byte[] bAbc = Encoding.ASCII.GetBytes("abc");
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder, and Dispose removes
    /// it recursively.
    /// </summary>
    private readonly string sDir = Directory.CreateTempSubdirectory("filehash").FullName;

    public void Dispose() => Directory.Delete(sDir, true);

    private byte[] Write(string sName, byte[] bData) {
        File.WriteAllBytes(Path.Combine(sDir, sName), bData);
        return bData;
    }

    private static byte[] RandomBytes(int nLength) {
        byte[] bData = new byte[nLength];
        Random.Shared.NextBytes(bData);
        return bData;
    }

    /// <summary>
    /// Upper-case hex, the form FileHash prints by default.
    /// </summary>
    private static string Sha1(ReadOnlySpan<byte> bData) => Convert.ToHexString(SHA1.HashData(bData));

    /// <summary>
    /// An empty stdin is written and then closed at once, so the child sees end of input
    /// immediately.
    /// </summary>
    private (int nExit, string sOut, string sErr) Run(params string[] sArgs) => Run(sArgs, "");

    // sStdIn null: standard input stays open until FileHash ends.
    private (int nExit, string sOut, string sErr) Run(string[] sArgs, string? sStdIn, bool bMutexStub = false) {
        var oInfo = new ProcessStartInfo("mono") {
            WorkingDirectory = sDir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList passes each argument unsplit, so names with spaces or Japanese text arrive
        // intact.
        oInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FileHash.exe"));
        foreach (string sArg in sArgs) {
            oInfo.ArgumentList.Add(sArg);
        }
        // Pins the locale so console text and file names do not depend on the host's settings.
        oInfo.Environment["LANG"] = "C.UTF-8";
        // Only the mutex test preloads this library from the build output folder.
        if (bMutexStub) {
            oInfo.Environment["LD_PRELOAD"] = Path.Combine(AppContext.BaseDirectory, "libkernel32.so");
        }
        using Process oProcess = Process.Start(oInfo)!;
        // Both readers start before stdin is written, so a child filling a pipe buffer cannot
        // stall the test.
        var oOut = oProcess.StandardOutput.ReadToEndAsync();
        var oErr = oProcess.StandardError.ReadToEndAsync();
        if (sStdIn != null) {
            oProcess.StandardInput.Write(sStdIn);
            oProcess.StandardInput.Close();
        }
        // A hung child fails the test after 60 seconds instead of blocking the suite.
        Assert.True(oProcess.WaitForExit(60000), "FileHash did not end");
        return (oProcess.ExitCode, oOut.Result, oErr.Result);
    }

    [Fact]
    public void HashesNamedFiles() {
        Write("abc.txt", bAbc);
        // Option case varies on purpose. The expected line is the six digests in this fixed order,
        // in lower case, then the name, separated by spaces.
        var r = Run("-MD5", "-sha1", "-Sha256", "-sha384", "-sha512", "-ripemd160", "-l", "-p", "abc.txt");
        Assert.Equal(0, r.nExit);
        string sExpected = string.Join(" ",
            Convert.ToHexStringLower(MD5.HashData(bAbc)), Convert.ToHexStringLower(SHA1.HashData(bAbc)),
            Convert.ToHexStringLower(SHA256.HashData(bAbc)), Convert.ToHexStringLower(SHA384.HashData(bAbc)),
            Convert.ToHexStringLower(SHA512.HashData(bAbc)),
            "8eb208f7e05d987a9b044a8e98c6b087f15a0bfc", // RIPEMD-160("abc"), the published test vector
            "abc.txt");
        Assert.Equal(sExpected + "\n", r.sOut);

        // SHA-1 in upper case by default, over several 8 KB blocks and ending on a block boundary.
        byte[] bLong = Write("long.bin", RandomBytes(20000));
        byte[] bEven = Write("even.bin", RandomBytes(16384));
        // 20000 bytes is two full 8192-byte blocks plus 3616, while 16384 is exactly two blocks.
        // Without -p, each line holds only the hash.
        r = Run("long.bin", "even.bin");
        Assert.Equal((0, Sha1(bLong) + "\n" + Sha1(bEven) + "\n", ""), r);
    }

    [Fact]
    public void HashesStandardInputUpToEmptyLine() {
        Write("abc.txt", bAbc);
        // Names are read one per line until the empty line, so missing.txt is never opened and
        // exit stays 0.
        var r = Run(["-s", "-p"], "abc.txt\nabc.txt\n\nmissing.txt\n");
        Assert.Equal((0, $"{Sha1(bAbc)} abc.txt\n{Sha1(bAbc)} abc.txt\n", ""), r);
    }

    [Fact]
    public void StandardInputTimeoutEndsWithExit2() {
        // Stdin stays open, so only the 300 ms timeout can end the wait, and the message echoes
        // that value.
        var r = Run(["-s", "-t", "300"], null);
        Assert.Equal(2, r.nExit);
        Assert.Equal("ファイル名入力待ちでタイムアウトです。300ミリ秒\n", r.sErr);
    }

    [Theory]
    [InlineData]
    [InlineData("-U")]
    public void HashesListFileIntoOutputFile(params string[] sEncodingOption) {
        // An empty InlineData gives an empty params array, which selects UTF-8. -U selects UTF-16
        // little-endian.
        Encoding oEncoding = sEncodingOption.Length == 0 ? Encoding.UTF8 : Encoding.Unicode;
        Write("日本語.txt", bAbc);
        File.WriteAllText(Path.Combine(sDir, "list.txt"), "日本語.txt\n", oEncoding);
        Assert.Equal((0, "", ""), Run(["-i", "list.txt", "-o", "out.txt", "-p", .. sEncodingOption]));
        // The out file must start with the same encoding's preamble as the list file, and stdout
        // stays empty.
        byte[] bExpected = [.. oEncoding.GetPreamble(), .. oEncoding.GetBytes(Sha1(bAbc) + " 日本語.txt\n")];
        Assert.Equal(bExpected, File.ReadAllBytes(Path.Combine(sDir, "out.txt")));
    }

    [Fact]
    public void QuickHashesOnlyTheFirstBuffer() {
        byte[] bLong = Write("long.bin", RandomBytes(9000));
        Write("abc.txt", bAbc);
        // The 9000-byte file is cut to its first 8192 bytes and marked "%8". The 3-byte file fits
        // in one buffer and gets no mark.
        Assert.Equal((0, $"%8 {Sha1(bLong.AsSpan(0, 8192))}\n{Sha1(bAbc)}\n", ""), Run("-q", "long.bin", "abc.txt"));
        // -B 1 shrinks the buffer to 1 KB, so only 1024 bytes are hashed and the mark becomes
        // "%1".
        Assert.Equal((0, $"%1 {Sha1(bLong.AsSpan(0, 1024))}\n", ""), Run("-Q", "-B", "1", "long.bin"));
    }

    [Fact]
    public void ComparesTwoFiles() {
        byte[] bA = Write("a.bin", RandomBytes(20000));
        Write("same.bin", bA);
        byte[] bB = (byte[])bA.Clone();
        // Flipping index 10000 is reported as the 1-based position 10,001.
        bB[10000] ^= 0xFF;
        Write("b.bin", bB);
        Write("short.bin", bA[..19999]);
        Assert.Equal((8, "最初から 20,000 バイト目まで全て同じ内容です。\n", ""), Run("-compare", "a.bin", "same.bin"));
        Assert.Equal((9, "違うファイルです。バイト位置: 10,001\na.bin\nb.bin\n", ""), Run("-p", "-compare", "a.bin", "b.bin"));
        Assert.Equal((9, "違うファイルです。ファイルサイズが違います。\n", ""), Run("-compare", "a.bin", "short.bin"));
        // -CN gives the same exit code as -compare but prints nothing.
        Assert.Equal((8, "", ""), Run("-CN", "a.bin", "same.bin"));
    }

    [Fact]
    public void MissingOrUnreadableFileEndsTheRunUnlessContinued() {
        Write("abc.txt", bAbc);
        // Exit 3 stops the run before abc.txt is hashed.
        Assert.Equal((3, "", "ファイルが見つかりません。nope.txt\n"), Run("nope.txt", "abc.txt"));
        Assert.Equal((0, Sha1(bAbc) + "\n", "ファイルが見つかりません。nope.txt\n"), Run("-c", "nope.txt", "abc.txt"));
        // -n suppresses the message but keeps exit 3.
        Assert.Equal((3, "", ""), Run("-n", "nope.txt", "abc.txt"));
        // -e moves the message to stdout, marked with "*", in order among the hashes.
        Assert.Equal((0, "*見つかりません。nope.txt\n" + Sha1(bAbc) + "\n", ""), Run("-e", "-c", "nope.txt", "abc.txt"));

        // /proc/self/mem opens, but reading its first block fails.
        Assert.Equal((5, "", ""), Run("-n", "/proc/self/mem", "abc.txt"));
        // With -c the read failure goes to stderr and the run still ends with 0.
        var r = Run("-c", "/proc/self/mem", "abc.txt");
        Assert.Equal((0, Sha1(bAbc) + "\n"), (r.nExit, r.sOut));
        Assert.StartsWith("ファイルを読めません。", r.sErr);
    }

    [Theory]
    [InlineData("-x")]
    [InlineData("-t")]
    [InlineData("-b", "0")]
    [InlineData("-i", "nope.txt")]
    [InlineData("-compare", "abc.txt", "nope.txt")]
    public void BadOptionEndsWithExit1(params string[] sOptions) {
        Write("abc.txt", bAbc);
        // -t is followed by abc.txt where a number is expected. Each case must end with exit 1,
        // empty stdout and some message on stderr.
        var r = Run([.. sOptions, "abc.txt"]);
        Assert.Equal((1, ""), (r.nExit, r.sOut));
        Assert.NotEqual("", r.sErr);
    }

    [Fact]
    public void MutexCancelsOnceTheControllerLetsGo() {
        Write("abc.txt", bAbc);
        File.Delete(csMutexFile);
        // With no lock file, -m ends with exit 10 and reports OpenMutex with code 2.
        Assert.Equal((10, "", "OpenMutex() 2\n"), Run(["-m", "abc.txt"], "", true));

        // The controlling program holds the mutex while its standard input stays open.
        var oInfo = new ProcessStartInfo("flock", [csMutexFile, "-c", "echo held; read x"]) {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using (Process oHolder = Process.Start(oInfo)!) {
            Assert.Equal("held", oHolder.StandardOutput.ReadLine());
            // While flock holds the file, -m hashes as usual.
            Assert.Equal((0, Sha1(bAbc) + "\n", ""), Run(["-m", "abc.txt"], "", true));
            oHolder.StandardInput.Close();
            oHolder.WaitForExit();
        }
        // After the holder exits and releases the lock, -M gives exit 0 with no output at all.
        Assert.Equal((0, "", ""), Run(["-M", "abc.txt"], "", true));
    }

    [Fact]
    public void HelpPrintsUsage() {
        var r = Run("-H");
        Assert.Equal(0, r.nExit);
        Assert.StartsWith("FileHash Version ", r.sOut);
        // Checks one usage line, so the rest of the help text can change freely.
        Assert.Contains("-M[utex], -Q[uick] -B[ufferSize] kbyte, -H[elp]", r.sOut);
    }
}
