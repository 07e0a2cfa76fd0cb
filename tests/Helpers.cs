/*
 * Shared test tools. Mono starts programs with redirected streams and makes scratch folders and a
 * fake tapp.exe. Listener is a one-thread loopback HTTP server that records each request as
 * method, target and body. AppInvokerConfig puts a config file in place for the length of a using
 * block and restores the old one afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The tests start programs and write /usr/share/ThickSSO/AppInvokerConfig.xml: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Mono
    {
        /// <summary>
        /// The test output folder, where appinvoker.exe and the ThickSSO files must sit.
        /// </summary>
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        public static Process Start(string program, string args, string workDir, string path = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = workDir,
            };
            if (path != null)
            {
                // Only the child's PATH changes; when path is null the PATH is inherited.
                info.EnvironmentVariables["PATH"] = path;
            }
            // Standard input stays redirected and open, so a child blocked on ReadLine waits until
            // the caller closes it.
            return Process.Start(info);
        }

        public static string Run(string args, string workDir, string path = null)
        {
            using (Process p = Start("mono", "\"" + Path.Combine(Dir, "appinvoker.exe") + "\" " + args, workDir, path))
            {
                // Output is read to the end before waiting, so the child cannot stall on a full
                // pipe.
                string output = p.StandardOutput.ReadToEnd();
                // A child still running after 60 seconds fails the test, as does a nonzero exit
                // code.
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        public static string TempDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call gets a new folder.
            // Nothing here deletes it.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A working directory holding tapp.exe, a program that writes its arguments to ran.txt.</summary>
        public static string AppDir()
        {
            string dir = TempDir();
            // The script writes ran.tmp and then renames it, so Ran never reads a half-written
            // ran.txt.
            File.WriteAllText(Path.Combine(dir, "tapp.exe"), "#!/bin/sh\necho \"$@\" > ran.tmp && mv ran.tmp ran.txt\n");
            // The script needs the execute bit to run as tapp.exe.
            Process.Start("chmod", "+x " + Path.Combine(dir, "tapp.exe")).WaitForExit();
            return dir;
        }

        public static string Ran(string dir)
        {
            string ran = Path.Combine(dir, "ran.txt");
            // Polls up to 100 times at 100 ms, about 10 seconds, then reads anyway; a
            // still-missing file throws.
            for (int i = 0; i < 100 && !File.Exists(ran); i++)
            {
                Thread.Sleep(100);
            }
            return File.ReadAllText(ran).Trim();
        }
    }

    /// <summary>A small HTTP server on 127.0.0.1 that answers each request with 200 OK (the first Drop connections it closes unanswered) and keeps what came.</summary>
    class Listener : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back into Port.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly BlockingCollection<string> requests = new BlockingCollection<string>();
        public readonly string Url;
        public readonly int Port;
        public int Drop;

        public Listener()
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Url = "http://127.0.0.1:" + Port + "/";
            // A background thread does not keep the test process alive after the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        // Each connection counts Drop down. With Drop = 1, the first connection is
                        // closed unanswered and never recorded, and the second is served.
                        if (Drop-- > 0)
                        {
                            continue;
                        }
                        NetworkStream stream = client.GetStream();
                        StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                        string request = reader.ReadLine(), header;
                        int length = 0;
                        // Headers are read up to the blank line; without Content-Length the body
                        // is empty.
                        while (!string.IsNullOrEmpty(header = reader.ReadLine()))
                        {
                            if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            {
                                // "Content-Length:" is 15 characters, so the rest is the number.
                                length = int.Parse(header.Substring(15).Trim());
                            }
                        }
                        char[] body = new char[length];
                        // Read can return fewer characters than asked, so it loops until the whole
                        // body is in.
                        for (int read = 0; read < length; read += reader.Read(body, read, length - read)) { }
                        // The HTTP version is cut from the request line, so "POST / HTTP/1.1" with
                        // body "x" is stored as "POST / x".
                        requests.Add(request.Substring(0, request.LastIndexOf(' ')) + " " + new string(body));
                        // Connection: close matches the one request served per accepted
                        // connection.
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>The next request, as "METHOD URL BODY".</summary>
        public string Take()
        {
            string request;
            // Waits up to 30 seconds and fails the test if nothing arrived.
            Assert.True(requests.TryTake(out request, 30000), "no request came");
            return request;
        }

        public void Dispose()
        {
            // Stopping makes the pending AcceptTcpClient throw SocketException, which ends Serve.
            listener.Stop();
        }
    }

    /// <summary>Writes AppInvokerConfig.xml where appinvoker reads it, and puts back what was there.</summary>
    class AppInvokerConfig : IDisposable
    {
        /// <summary>
        /// Per the assembly comment, this resolves to /usr/share/ThickSSO/AppInvokerConfig.xml.
        /// </summary>
        private static readonly string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ThickSSO", "AppInvokerConfig.xml");
        private readonly string saved;

        public AppInvokerConfig(int proxyStyle, string proxyHost, int proxyPort, string idUser)
        {
            // Null records that no file existed, so Dispose deletes the file instead of restoring
            // it.
            saved = File.Exists(file) ? File.ReadAllText(file) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Values are inserted as given, with no XML escaping.
            File.WriteAllText(file, "<AppInvokerConfig><HttpProxyStyle>" + proxyStyle + "</HttpProxyStyle><HttpProxyHost>" + proxyHost
                + "</HttpProxyHost><HttpProxyPort>" + proxyPort + "</HttpProxyPort><IdUser>" + idUser + "</IdUser></AppInvokerConfig>");
        }

        public void Dispose()
        {
            if (saved == null)
            {
                File.Delete(file);
            }
            else
            {
                File.WriteAllText(file, saved);
            }
        }
    }
}
