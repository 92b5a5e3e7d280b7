/*
 * Keeps a local patch archive matched to an update server, then starts the game executable. Main
 * gets a checksum string from the server and hashes the local archive with Crc32 into lowercase
 * hex. It downloads the archive again when the file is missing or the two strings differ. Both
 * server calls use one base address and differ only by their query string. If any step fails, the
 * error is printed and the executable is still launched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;

class Program
{
    /// <summary>
    /// This is read once when the type loads, and the default is used only when the variable is
    /// unset.
    /// </summary>
    private static readonly string serverUrl = Environment.GetEnvironmentVariable("UPDATE_SERVER_URL") ?? "https://updates.example";
    private const string localFileName = "Data\\Patch-Z.MPQ";
    private const string executableName = "Wow.exe";

    static void Main()
    {
        try
        {
            // Set the working directory to the base directory of the application
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

            // Step 1: Fetch remote checksum from the server
            string remoteChecksum = FetchRemoteChecksum();

            // Step 2: Compute local checksum of Data\Patch-Z.MPQ
            string localChecksum = File.Exists(localFileName) ? ComputeCrc32Checksum(localFileName) : null;

            // Step 3: Compare checksums and download if necessary
            if (localChecksum == null || !localChecksum.Equals(remoteChecksum, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("Checksums do not match or file does not exist. Downloading file...");
                DownloadFile();
            }
            else
            {
                Console.WriteLine("File is up to date.");
            }

            // Step 4: Launch Wow.exe
            LaunchExecutable();
        }
        catch (Exception ex)
        {
            // Errors from the checksum fetch, hashing or download end up here, and the launch is
            // still tried; if the launch also fails, it is only printed.
            Console.WriteLine($"Error: {ex.Message}");
            try
            {
                LaunchExecutable();
            }
            catch (Exception launchEx)
            {
                Console.WriteLine($"Error: {launchEx.Message}");
            }
        }
    }

    private static string FetchRemoteChecksum()
    {
        using (WebClient webClient = new WebClient())
        {
            string checksumUrl = $"{serverUrl}?api=query";
            // The result is trimmed so a trailing newline from the server cannot make the
            // case-insensitive comparison in Main fail.
            return webClient.DownloadString(checksumUrl).Trim();
        }
    }

    private static void DownloadFile()
    {
        using (WebClient webClient = new WebClient())
        {
            string downloadUrl = $"{serverUrl}?api=patch";
            webClient.DownloadFile(downloadUrl, localFileName);
        }
    }

    private static string ComputeCrc32Checksum(string filePath)
    {
        using (var stream = File.OpenRead(filePath))
        {
            var crc32 = new Crc32();
            // The four hash bytes become eight hex digits with the dashes removed; for example,
            // bytes CB F4 39 26 give "cbf43926".
            return BitConverter.ToString(crc32.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    private static void LaunchExecutable()
    {
        Process.Start(executableName);
    }
}

public class Crc32 : HashAlgorithm
{
    private static readonly uint[] Table;

    static Crc32()
    {
        Table = new uint[256];
        // Each table entry is the CRC register after one byte value is shifted through eight bit
        // steps with the reflected polynomial 0xEDB88320.
        for (uint i = 0; i < Table.Length; i++)
        {
            uint crc = i;
            for (uint j = 8; j > 0; j--)
            {
                if ((crc & 1) == 1)
                    crc = (crc >> 1) ^ 0xEDB88320;
                else
                    crc >>= 1;
            }
            Table[i] = crc;
        }
    }

    public override void Initialize()
    {
        _crc = 0xFFFFFFFF;
    }

    protected override void HashCore(byte[] array, int ibStart, int cbSize)
    {
        for (var i = ibStart; i < ibStart + cbSize; i++)
        {
            // The register's low byte XORed with the input byte picks the table entry, and the
            // register then moves right by one byte.
            var index = (_crc ^ array[i]) & 0xFF;
            _crc = (_crc >> 8) ^ Table[index];
        }
    }

    protected override byte[] HashFinal()
    {
        // The final XOR undoes the all-ones start value, as standard CRC-32 does; on a
        // little-endian machine, reversing the bytes puts the most significant byte first.
        _crc ^= 0xFFFFFFFF;
        var checksum = BitConverter.GetBytes(_crc);
        Array.Reverse(checksum);
        return checksum;
    }

    public override int HashSize
    {
        get { return 32; }
    }

    private uint _crc = 0xFFFFFFFF;
}
