/*
 * Runs the server program as a child process in a new temporary folder, passing admin and secret
 * as arguments so that it creates that user at start. It then polls login until it gets a token,
 * the process exits, or 60 seconds pass. Token is the shared state: the two-argument Send attaches
 * it as a bearer header, and Restart clears it so the polling runs again against the new process.
 * Restart keeps the same folder, so stored data carries over, while Dispose removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

// Avvia il programma come un utente: "dotnet UnderSql.dll admin secret" in una cartella temporanea nuova
public class ServerFixture : IDisposable
{
    private readonly HttpClient _client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:6630/") };
    private Process _process;
    /// <summary>
    /// A fresh folder per fixture instance, so each test class starts with no tables or users.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("undersql").FullName;
    public string Token;

    public ServerFixture()
    {
        Start();
    }

    // Ferma il server e lo riavvia sulla stessa cartella, con un token nuovo
    public void Restart()
    {
        // Kill(true) ends the whole process tree, not just the dotnet host.
        _process.Kill(true);
        _process.WaitForExit();
        // Start polls only while Token is null, so without this the old token would be kept and
        // the loop skipped.
        Token = null;
        Start();
    }

    private void Start()
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = _folder, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UnderSql.dll"));
        info.ArgumentList.Add("admin");
        info.ArgumentList.Add("secret");
        _process = Process.Start(info);
        // Reads the redirected output asynchronously so the child never blocks on a full output
        // pipe.
        _process.BeginOutputReadLine();
        DateTime deadline = DateTime.UtcNow.AddSeconds(60);
        // A refused connection surfaces through Result as an AggregateException, which is retried
        // after 250 ms. A rejected login returns null and loops again at once. If the deadline
        // passes, Token stays null and later requests go without an Authorization header.
        while (Token == null && DateTime.UtcNow < deadline && !_process.HasExited)
        {
            try
            {
                Token = Login("admin", "secret").Result;
            }
            catch (AggregateException)
            {
                Thread.Sleep(250);
            }
        }
    }

    // Restituisce il token, o null se le credenziali sono rifiutate
    public async Task<string> Login(string username, string password)
    {
        (HttpStatusCode status, string body) = await Send("action=login", $"{{\"username\":\"{username}\",\"password\":\"{password}\"}}", null);
        // On success the token is the "data" field of the JSON body. Any other status gives null
        // instead of throwing.
        return status == HttpStatusCode.OK ? JObject.Parse(body)["data"].ToString() : null;
    }

    /// <summary>
    /// Reads Token at call time, so requests made after Restart use the new token.
    /// </summary>
    public Task<(HttpStatusCode, string)> Send(string query, string body = null)
    {
        return Send(query, body, Token);
    }

    public async Task<(HttpStatusCode, string)> Send(string query, string body, string token)
    {
        // A null body means GET and any body means POST. The query is appended after "?" to the
        // base address.
        HttpRequestMessage request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, "?" + query);
        if (body != null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }
        if (token != null)
        {
            request.Headers.Add("Authorization", "Bearer " + token);
        }
        HttpResponseMessage response = await _client.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
        Directory.Delete(_folder, true);
    }
}
