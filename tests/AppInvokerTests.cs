/*
 * Runs appinvoker.exe under mono and checks its output, the status it POSTs to a loopback
 * Listener, and the file written by the program it launches. Protocol is read by reflection from a
 * non-public static field of appinvoker.Program, so requests carry the same prefix the program
 * expects.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Tests
{
    public class AppInvokerTests
    {
        static readonly string Protocol = (string)typeof(appinvoker.IdentitySettings).Assembly.GetType("appinvoker.Program")
            .GetField("PELSANO_PROTOCOL", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        public static string Launch(string request, string workDir)
        {
            // The whole request is percent-escaped and ends with a slash, so "appName=x&args=a b"
            // is passed as "appName%3Dx%26args%3Da%20b/".
            return Mono.Run(Uri.EscapeDataString(request) + "/", workDir);
        }

        [Fact]
        public void NoArgumentPrintsTheUsage()
        {
            Assert.StartsWith("appinvoker 1.0: Usage:", Mono.Run("", Mono.Dir));
        }

        [Fact]
        public void SelfTestFindsNamesInTheWorkingDirectoryAndOnPath()
        {
            string work = Mono.TempDir(), bin = Mono.TempDir();
            File.WriteAllText(Path.Combine(work, "sc.exe"), "");
            File.WriteAllText(Path.Combine(bin, "notepad.exe"), "");
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft/Windows/Start Menu/Programs");
            Directory.CreateDirectory(startMenu);

            // The semicolon-separated PATH puts a missing directory first, so a lookup has to go
            // past it to find notepad.exe in bin.
            string output = Mono.Run("-test", work, "/nowhere;" + bin);

            Assert.Contains("check : " + startMenu + ", 0\n", output);
            Assert.Contains("notepad: " + bin + "/notepad.exe\n", output);
            Assert.Contains("sc: sc.exe\n", output);
            // A name found nowhere is printed with an empty path.
            Assert.Contains("Winamp: \n", output);
            Assert.EndsWith("done\n", output);
        }

        [Fact]
        public void LaunchRequestStartsTheAppAndPostsSuccess()
        {
            string dir = Mono.AppDir();
            using (Listener status = new Listener())
            {
                // The args "a b" reach tapp.exe as two arguments, which it writes back as "a b".
                string output = Launch(Protocol + "appName=tapp&appId=42&responseUrl=" + status.Url + "&args=a b", dir);

                Assert.Contains("Starting : tapp.exe a b", output);
                // No userId is given, so the status body carries an empty userId.
                Assert.Equal("POST / appId=42&userId=&version=1.0&status=SUCCESS", status.Take());
            }
            Assert.Equal("a b", Mono.Ran(dir));
        }

        [Fact]
        public void UnknownAppPostsAppNotFound()
        {
            using (Listener status = new Listener())
            {
                // The fresh temp directory holds no nosuchapp.exe, so lookup fails.
                string output = Launch("appName=nosuchapp&appId=42&responseUrl=" + status.Url, Mono.TempDir());

                Assert.Contains("Executable not found for: appName=nosuchapp", output);
                Assert.Equal("POST / appId=42&userId=&version=1.0&status=APP_NOT_FOUND", status.Take());
            }
        }

        [Fact]
        public void StatusGoesThroughTheConfiguredProxy()
        {
            // Style 2 with the listener's port routes the POST through the listener as a proxy,
            // which sees the absolute URL; status.invalid is never reached directly.
            using (Listener proxy = new Listener())
            using (new AppInvokerConfig(2, "127.0.0.1", proxy.Port, ""))
            {
                Launch("appName=tapp&appId=7&responseUrl=http://status.invalid/launch", Mono.AppDir());

                Assert.Equal("POST http://status.invalid/launch appId=7&userId=&version=1.0&status=SUCCESS", proxy.Take());
            }
        }
    }
}
