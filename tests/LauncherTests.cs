/*
 * Tests a CRC routine against a known check value, then runs the launcher end to end as a child
 * process against a local HTTP server. The server answers requests whose api parameter is "query"
 * with the CRC of "123456789" and all others with that text itself. The runs then show the
 * launcher downloading a missing or altered patch, skipping a matching one, reporting an error
 * when the server is gone, and naming the missing executable. All runs share one temporary
 * directory, so the steps depend on their order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void Crc32GivesTheCheckValue()
    {
        byte[] hash = new Crc32().ComputeHash(Encoding.ASCII.GetBytes("123456789"));
        Assert.Equal("CBF43926", Convert.ToHexString(hash));
    }

    [Fact]
    public void LauncherUpdatesThePatchAndStartsTheGame()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string bin = AppContext.BaseDirectory;
        File.Copy(Path.Combine(bin, "Launcher.dll"), Path.Combine(dir, "Launcher.dll"));
        File.Copy(Path.Combine(bin, "Launcher.runtimeconfig.json"), Path.Combine(dir, "Launcher.runtimeconfig.json"));
        File.Copy(Path.Combine(bin, "../../../../stubs/Wow.exe"), Path.Combine(dir, "Wow.exe"));
        string patch = Path.Combine(dir, "Data\\Patch-Z.MPQ");

        // Port 0 lets the OS pick a free port; the probe is stopped so HttpListener can bind that
        // port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                // GetContext throws once listener.Stop runs; swallowing it lets the loop end
                // through IsListening.
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    string api = context.Request.QueryString["api"];
                    // The query reply equals the CRC of the download body, so after one download
                    // the next run finds the patch up to date.
                    byte[] body = Encoding.ASCII.GetBytes(api == "query" ? "CBF43926" : "123456789");
                    context.Response.OutputStream.Write(body);
                    context.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }) { IsBackground = true }.Start();

        // Reads all output before waiting, so a full pipe cannot block the child, then asserts the
        // expected text appears.
        string Run(string shown = "Wow.exe stand-in started")
        {
            var start = new ProcessStartInfo("dotnet", "Launcher.dll") { WorkingDirectory = dir, RedirectStandardOutput = true };
            start.Environment["UPDATE_SERVER_URL"] = url;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Contains(shown, output);
                return output;
            }
        }

        Assert.Contains("Downloading file...", Run());
        Assert.Equal("123456789", File.ReadAllText(patch));
        Assert.Contains("File is up to date.", Run());
        // Changing the content changes its CRC, forcing a fresh download.
        File.WriteAllText(patch, "changed");
        Assert.Contains("Downloading file...", Run());
        Assert.Equal("123456789", File.ReadAllText(patch));
        listener.Stop();
        // With the server stopped the request fails, yet the default assertion shows the game
        // still starts.
        Assert.Contains("Error:", Run());
        File.Delete(Path.Combine(dir, "Wow.exe"));
        Run("'Wow.exe'");
    }
}
