/*
 * Stands in for a mail server in tests. The constructor starts listening and launches a background
 * loop that serves one client connection at a time, while UseForAsync rewrites the program's email
 * settings so its mail comes here. Each finished message is added to Mails and Messages under a
 * lock on Mails, and Count takes the same lock. Dispose stops the listener, which makes the
 * pending accept throw and ends the loop.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using System.Net.Sockets;

namespace EvdeLia.Tests;

/// <summary>
/// A minimal SMTP server on a free loopback port that accepts every mail; keeps "recipient subject" of each
/// (Mails) and its whole text (Messages). It offers no AUTH, so the mail service sends without signing in.
/// </summary>
public sealed class SmtpSink : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port; Port reads the chosen one back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public SmtpSink()
    {
        _listener.Start();
        // The task is deliberately not awaited: the loop runs for the sink's whole lifetime and
        // ends only when the listener stops.
        _ = ServeAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Points the program's email settings row at this sink, sending enabled.</summary>
    public async Task UseForAsync(AppFactory factory, string? notificationEmail = null)
    {
        await using var db = factory.CreateDb();
        // Updates every EmailSettings row in one statement without loading them, so the change
        // applies to whichever row the program reads.
        await db.EmailSettings.ExecuteUpdateAsync(s => s
            .SetProperty(e => e.IsEnabled, true).SetProperty(e => e.SmtpHost, "127.0.0.1").SetProperty(e => e.SmtpPort, Port)
            .SetProperty(e => e.SenderEmail, "ahap@example.test").SetProperty(e => e.Username, "ahap").SetProperty(e => e.Secret, "secret")
            .SetProperty(e => e.EncryptionMode, "None").SetProperty(e => e.NotificationEmail, notificationEmail));
    }

    public List<string> Mails { get; } = new();

    public List<string> Messages { get; } = new();

    public int Count
    {
        get { lock (Mails) return Mails.Count; }
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            TcpClient connection;
            try
            {
                connection = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return; // stopped
            }

            using (connection)
            {
                using var reader = new StreamReader(connection.GetStream());
                await using var writer = new StreamWriter(connection.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                await writer.WriteLineAsync("220 sink");
                string? to = null, subject = null;
                List<string>? data = null;
                // Outside DATA, every line gets a reply. Inside DATA, lines are collected until
                // the lone "." that ends the message.
                while (await reader.ReadLineAsync() is { } line)
                {
                    if (data != null && line != ".")
                    {
                        data.Add(line);
                        // The last "Subject: " line seen in the body wins; with none, the subject
                        // stays null and the recorded entry ends in a space.
                        subject = line.StartsWith("Subject: ") ? line[9..] : subject;
                    }
                    else if (data != null)
                    {
                        lock (Mails)
                        {
                            Mails.Add($"{to} {subject}");
                            Messages.Add(string.Join("\n", data));
                        }
                        data = null;
                        await writer.WriteLineAsync("250 accepted");
                    }
                    else if (line.StartsWith("RCPT TO:"))
                    {
                        to = line[8..].Trim(' ', '<', '>');
                        await writer.WriteLineAsync("250 ok");
                    }
                    else if (line == "DATA")
                    {
                        data = new List<string>();
                        await writer.WriteLineAsync("354 go on");
                    }
                    else if (line == "QUIT")
                    {
                        await writer.WriteLineAsync("221 bye");
                        break;
                    }
                    else
                        await writer.WriteLineAsync("250 ok");
                }
            }
        }
    }

    public void Dispose() => _listener.Stop();
}
