/*
 * Starts the site once for the site collection. It finds the repository root by walking up from
 * the test output folder to run.sh, deletes the database and error log so the run starts fresh,
 * launches run.sh on a free loopback port, and polls until Scripts/Proj.js answers OK. SignIn
 * gives each caller a client with its own cookie jar, Sql reads values straight from the SQLite
 * file, and Dispose stops the script.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>The site as ./run.sh serves it, on a free port, with a fresh database.</summary>
public sealed class SiteFixture : IDisposable
{
    public readonly string Root;
    public readonly string BaseUrl;
    private readonly Process m_Run;

    public SiteFixture()
    {
        Root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(Root, "run.sh"))) Root = Path.GetDirectoryName(Root);
        File.Delete(Path.Combine(Root, "src/App_Data/Master.db"));
        File.Delete(Path.Combine(Root, "src/App_Data/error.log"));
        // Port 0 lets the OS pick a free port; it is read, then released for run.sh to bind.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = "http://127.0.0.1:" + port + "/";
        // Standard output is redirected and drained asynchronously so a full pipe cannot stall the
        // server.
        m_Run = Process.Start(new ProcessStartInfo("bash", "run.sh " + port) { WorkingDirectory = Root, RedirectStandardOutput = true });
        m_Run.OutputDataReceived += (s, e) => { };
        m_Run.BeginOutputReadLine();
        using HttpClient client = new HttpClient();
        // Polls every 500 ms for up to three minutes. Connection errors are ignored only while
        // run.sh is still running; once it has exited, they propagate.
        for (DateTime end = DateTime.Now.AddMinutes(3); DateTime.Now < end; Thread.Sleep(500))
        {
            try
            {
                if (client.GetAsync(BaseUrl + "Scripts/Proj.js").Result.StatusCode == HttpStatusCode.OK) break;
            }
            catch (AggregateException) when (!m_Run.HasExited)
            {
            }
        }
    }

    /// <summary>A browser session signed in through the sign-in stand-in, on the page.</summary>
    public HttpClient SignIn(string user, string hospital, string authority)
    {
        // A separate cookie container keeps each sign-in as its own session.
        HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(BaseUrl) };
        // The redirect to the page is followed, and EnsureSuccessStatusCode throws if the final
        // answer fails.
        client.GetAsync("SignIn.axd?user=" + user + "&hospital=" + hospital + "&authority=" + authority).Result.EnsureSuccessStatusCode();
        return client;
    }

    /// <summary>One value from the site's database, through sqlite3.</summary>
    public string Sql(string sql)
    {
        // sqlite3 separates columns with | and ends with a newline, which Trim removes; for
        // example, "1|N".
        Process p = Process.Start(new ProcessStartInfo("sqlite3", new[] { Path.Combine(Root, "src/App_Data/Master.db"), sql }) { RedirectStandardOutput = true });
        string output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return output;
    }

    public void Dispose()
    {
        // kill sends the default signal to the bash process, then waits up to 20 seconds for it to
        // end.
        Process.Start("kill", m_Run.Id.ToString()).WaitForExit();
        m_Run.WaitForExit(20000);
    }
}

/// <summary>
/// Binds the name site to SiteFixture, which is created before the first test of the collection and
/// disposed after its last.
/// </summary>
[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<SiteFixture>
{
}
