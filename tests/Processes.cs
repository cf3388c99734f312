/*
 * Starts a program from the tree with its output collected into Output, and blocks until a TCP
 * connection to the given loopback port is accepted by something other than itself. Dispose kills
 * the process if it still runs and waits for it; FreePort asks the system for an unused loopback
 * port and releases it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// Starts a program of the tree as a process on loopback and stops it again.
public sealed class ProgramProcess : IDisposable
{
    /// <summary>
    /// Four levels above the test output directory; the default working directory and the base for
    /// program paths.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    readonly Process process;
    public readonly System.Text.StringBuilder Output = new System.Text.StringBuilder();

    public ProgramProcess(string file, string arguments, int port, string workingDirectory = null, params string[] environment)
    {
        var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = workingDirectory ?? Root };
        // environment holds name and value pairs in turn, so it needs an even count.
        for (int i = 0; i < environment.Length; i += 2) start.EnvironmentVariables[environment[i]] = environment[i + 1];
        process = Process.Start(start);
        // Output lines arrive on another thread, so writers and readers lock Output.
        process.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        // Failed connections are retried every 100 ms; once 30 seconds pass or the process has
        // exited, the filter no longer catches the SocketException and it leaves the constructor.
        var until = DateTime.Now.AddSeconds(30);
        while (true)
        {
            // A connection from the port to itself (a free port can be picked as the source) is no server.
            try { using (var client = new TcpClient("127.0.0.1", port)) if (((IPEndPoint)client.Client.LocalEndPoint).Port != port) return; }
            catch (SocketException) when (DateTime.Now < until && !process.HasExited) { }
            Thread.Sleep(100);
        }
    }

    public static ProgramProcess Backend(int port, params string[] webUrls)
    {
        return new ProgramProcess("dotnet", "stubs/IsaBackend/bin/Debug/net10.0/IsaBackend.dll " + port + " " + string.Join(" ", webUrls), port);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
    }
}
