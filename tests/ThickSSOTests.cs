/*
 * Starts ThickSSO as a separate process from a scratch folder with edited RestUrlConfig
 * attributes, reads its log lines, and checks the user store call, the retry after a dropped
 * connection, proxy routing and process-start logging. Two tests call RestClientHelper and
 * SSOProcessHandler in-process. The last test runs appinvoker against an absent, then a running,
 * ThickSSO.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

namespace Tests
{
    public class ThickSSOTests
    {
        /// <summary>ThickSSO.exe run as the README starts it, from a folder of its own, with these RestUrlConfig settings in its config file.</summary>
        class Launcher : IDisposable
        {
            public readonly Process Process;
            /// <summary>
            /// Filled by the asynchronous output handler and drained by WaitFor.
            /// </summary>
            private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
            private readonly string dir = Mono.TempDir();

            public Launcher(string restUrlConfig)
            {
                // Copies the launcher, the program and its libraries, so each test has a config
                // file of its own.
                foreach (string file in new[] { "ThickSSO", "ThickSSO.exe", "RestSharp.dll", "Common.Logging.dll", "Common.Logging.Core.dll", "System.Management.dll" })
                {
                    File.Copy(Path.Combine(Mono.Dir, file), Path.Combine(dir, file));
                }
                // Swaps the empty RestUrlConfig element of the built config for one with the given
                // attributes.
                File.WriteAllText(Path.Combine(dir, "ThickSSO.exe.config"), File.ReadAllText(Path.Combine(Mono.Dir, "ThickSSO.exe.config"))
                    .Replace("<RestUrlConfig />", "<RestUrlConfig " + restUrlConfig + " />"));
                // Starts the ThickSSO file in the scratch folder with ThickSSO.exe as its
                // argument.
                Process = Mono.Start(Path.Combine(dir, "ThickSSO"), "ThickSSO.exe", dir);
                Process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
                Process.BeginOutputReadLine();
            }

            public string WaitFor(string text)
            {
                string line;
                // Lines that do not match are consumed and lost, so successive calls must ask for
                // lines in output order. Each wait allows 30 seconds per line.
                while (lines.TryTake(out line, 30000))
                {
                    if (line.Contains(text))
                    {
                        return line;
                    }
                }
                throw new Exception("not in ThickSSO's output: " + text);
            }

            public void Dispose()
            {
                // Closing standard input lets Main return; the process is killed if it takes
                // longer than 10 seconds.
                if (!Process.HasExited)
                {
                    Process.StandardInput.Close();
                    if (!Process.WaitForExit(10000))
                    {
                        Process.Kill();
                    }
                }
                // Runs only after the process has ended, so its files are no longer in use.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void LogsEachProcessStart()
        {
            using (Listener userStore = new Listener())
            using (Launcher thickSSO = new Launcher("UserStoreRestUrl=\"" + userStore.Url + "\""))
            {
                thickSSO.WaitFor("UserStore");
                System.Threading.Thread.Sleep(2000); // the watcher starts right after the REST call
                // A short-lived process whose start the watcher should log by name.
                Process.Start("sleep", "1");

                // Checked before the status line because WaitFor discards the lines it passes.
                thickSSO.WaitFor("Process started: sleep");
                thickSSO.WaitFor("Status update: sleep");
            }
        }

        [Fact]
        public void RestCallIsSentOnceMoreAfterAFailure()
        {
            // Drop = 1 makes the first GET fail, so the logged OK and the single recorded request
            // both come from the retry.
            using (Listener userStore = new Listener { Drop = 1 })
            using (Launcher thickSSO = new Launcher("UserStoreRestUrl=\"" + userStore.Url + "\""))
            {
                thickSSO.WaitFor("failed, try to another SecurityProtocolType");
                Assert.EndsWith("UserStore " + userStore.Url + ": OK", thickSSO.WaitFor("UserStore"));
                Assert.Equal("GET / ", userStore.Take());
            }
        }

        [Fact]
        public void RestCallRetriesWithNoWeakProtocol()
        {
            using (Listener userStore = new Listener { Drop = 1 })
            {
                ThickSSO.RestClientHelper.Execute(new RestSharp.RestClient(userStore.Url), ThickSSO.RestClientHelper.CreateRequest("", RestSharp.Method.GET));
                // After the retry, the process-wide protocol flags include neither Ssl3 nor Tls.
                Assert.Equal((SecurityProtocolType)0, ServicePointManager.SecurityProtocol & (SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls));
            }
        }

        /// <summary>
        /// A static counter that stays 0 only if the detached handler is never called.
        /// </summary>
        static int statusUpdates;
        static void CountStatusUpdate(string processName) { statusUpdates++; }

        [Fact]
        public void DetachedStatusHandlerIsNotCalled()
        {
            ThickSSO.SSOProcessHandler.Attach(CountStatusUpdate);
            ThickSSO.SSOProcessHandler.Detach(CountStatusUpdate);
            // Runs a handler with no process name set, which must not reach the detached callback.
            new ThickSSO.SSOProcessHandler().process();
            Assert.Equal(0, statusUpdates);
        }

        [Fact]
        public void RestCallGoesThroughTheCustomProxy()
        {
            using (Listener proxy = new Listener())
            using (Launcher thickSSO = new Launcher("UserStoreRestUrl=\"http://userstore.invalid/\" HttpProxyStyle=\"2\" HttpProxyHost=\"127.0.0.1\" HttpProxyPort=\"" + proxy.Port + "\""))
            {
                Assert.EndsWith(": OK", thickSSO.WaitFor("UserStore"));
                Assert.Equal("GET http://userstore.invalid/ ", proxy.Take());
            }
        }

        [Fact]
        public void AppInvokerChecksTheUserAgainstTheRunningLauncher()
        {
            string dir = Mono.AppDir();
            using (Listener status = new Listener())
            {
                // One listener acts both as user store and as status endpoint, so requests from
                // both programs queue there in order.
                string request = "appName=tapp&appId=5&userId=u1&args=go&responseUrl=" + status.Url;
                // IdUser u1 matches the request's userId; style 0 chooses no proxy.
                using (new AppInvokerConfig(0, "", 0, "u1"))
                {
                    AppInvokerTests.Launch(request, dir);
                    // With no ThickSSO running, appinvoker reports DKT_LAUNCHER_OFF.
                    Assert.EndsWith("status=DKT_LAUNCHER_OFF", status.Take());

                    using (Launcher thickSSO = new Launcher("UserStoreRestUrl=\"" + status.Url + "\""))
                    {
                        // ThickSSO's GET to the user store shows it has started before appinvoker
                        // runs again.
                        Assert.StartsWith("GET", status.Take()); // ThickSSO has started
                        AppInvokerTests.Launch(request, dir);
                        Assert.EndsWith("status=SUCCESS", status.Take());
                        Assert.Equal("go", Mono.Ran(dir));
                    }
                }
                // The configured user u2 differs from the request's u1, so the status is
                // USER_NOT_SAME_DKT_LAUNCHER.
                using (new AppInvokerConfig(0, "", 0, "u2"))
                using (Launcher thickSSO = new Launcher("UserStoreRestUrl=\"" + status.Url + "\""))
                {
                    Assert.StartsWith("GET", status.Take());
                    AppInvokerTests.Launch(request, dir);
                    Assert.EndsWith("status=USER_NOT_SAME_DKT_LAUNCHER", status.Take());
                    // The ThickSSO process must also exit on its own within 10 seconds.
                    Assert.True(thickSSO.Process.WaitForExit(10000));
                }
            }
        }
    }
}
