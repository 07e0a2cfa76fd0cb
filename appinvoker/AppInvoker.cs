/*
 * Handles one launch command passed as the first argument. The command is URL-unescaped, split
 * into key=value fields and resolved to an executable path. It is then checked against a running
 * launcher process and a per-machine XML config, started, and the outcome is posted to a response
 * URL. Path resolution goes through getFullAppPath, which searches shortcut folders through the
 * Shell COM objects and then the PATH entries. The XML config under the common application data
 * folder is read both for the user check and for proxy settings when posting. A -test argument
 * only prints resolved paths for a fixed list of names.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using System.IO;

using System.Diagnostics;
using System.Xml;

using Shellify;

namespace appinvoker
{
    class Program
    {
        /// <summary>
        /// Optional prefix stripped by parseCommandLine; what follows it is the &amp;-separated
        /// parameter list.
        /// </summary>
        static String PELSANO_PROTOCOL = "fluigidentity://";
        /// <summary>
        /// Printed in the usage text and sent as the version field of the response POST.
        /// </summary>
        static String VERSION = "1.0";

        /// <summary>
        /// Only args[0] is read; any further arguments are ignored.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("appinvoker " + VERSION + ": Usage: invokeapp [APP_NAME | APP_PATH | SHORTCUT_NAME]");
                Environment.Exit(0);

                return;
            }

            if (args[0].Equals ("-test")) {
                runSelfTest();
                return;
            }

            // Unescaping happens before splitting, so an encoded & or = becomes a separator:
            // "appName=calc&args=a%20b/" turns into "appName=calc&args=a b" after this line and
            // the trailing-slash trim.
            String appName = Uri.UnescapeDataString(args[0]);

            // Only one trailing slash is removed; otherwise it would end up inside the last
            // parameter's value.
            if (appName.EndsWith("/")) {
                appName = appName.Substring(0, appName.Length - 1);
              }
            
            Console.WriteLine("Invoke: \n-" + args[0] + "-\n, -"+appName+"-");
            
            // Any exception escaping startApp prints its stack trace, then the process pauses 60
            // seconds before exiting.
            try
            {
               startApp(appName);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: " + ex.StackTrace);
                System.Threading.Thread.Sleep(60000);

            }

        }

        /// <summary>
        /// Resolves each fixed name, with and without extension, through getFullAppPath and prints
        /// it; an unresolved name prints with an empty value because null concatenates as empty.
        /// </summary>
        static void runSelfTest() {

            String[] shortcuts = {"notepad", "notepad.exe", "Winamp",  "Winamp.lnk", "Yahoo! Messenger", "Yahoo! Messenger.lnk","sc","sc.lnk" };
            String[] results = new String[shortcuts.Length];
            for (int i = 0; i < shortcuts.Length; i++)
            {
                results[i] = getFullAppPath(shortcuts[i]);
            }
            for (int i = 0; i < shortcuts.Length; i++)
            {
                Console.WriteLine(shortcuts[i] + ": " + results[i]);
            }
            
            Console.WriteLine("done");
        }
        
        /// <summary>
        /// Posts appId, userId, version and status as a form to req.responseUrl, and does nothing
        /// when that URL is null or empty. Proxy style 1 from the config uses the system default
        /// proxy, and style 2 uses the configured host and port, both with default network
        /// credentials. A missing file or any other style keeps the handler defaults. Every failure
        /// is only printed.
        /// </summary>
        static void sendResponse(LaunchRequest req)
        {
            try
            {
                if ((req.responseUrl == null) || (req.responseUrl.Length == 0)) {
                    return;
                }
                List<KeyValuePair<String, String>> postData = new List<KeyValuePair<String, String>>();
                postData.Add(new KeyValuePair<String, String>("appId", req.appId));
                postData.Add(new KeyValuePair<String, String>("userId", req.userId));
                postData.Add(new KeyValuePair<String, String>("version", VERSION));
                postData.Add(new KeyValuePair<String, String>("status", req.status));

                HttpContent formContent = new FormUrlEncodedContent(postData);
                HttpClientHandler handler = new HttpClientHandler();

                string fileParamPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/ThickSSO/AppInvokerConfig.xml";
                if (System.IO.File.Exists(fileParamPath))
                {
                    using (FileStream fileStream = System.IO.File.OpenRead(fileParamPath))
                    {
                        IdentitySettings IdentityParameters = ParseFromStream(fileStream);

                        if (IdentityParameters.HttpProxyStyle == 1)
                        {
                            handler.Proxy = System.Net.WebRequest.DefaultWebProxy;
                            handler.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        }
                        else if (IdentityParameters.HttpProxyStyle == 2)
                        {
                            // ParseFromStream leaves the port at 0 when the element is missing,
                            // unparsable or not positive, and that 0 is passed here unchanged.
                            handler.Proxy = new WebProxy(IdentityParameters.HttpProxyHost, IdentityParameters.HttpProxyPort);
                            handler.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        }
                    }

                }

                HttpClient httpClient = new HttpClient(handler);
                // Waits synchronously on the POST; the response body is printed for both success
                // and failure, never returned.
                HttpResponseMessage response = httpClient.PostAsync(req.responseUrl, formContent).Result;
                if (response.IsSuccessStatusCode)
                {
                    Console.WriteLine(response.Content.ReadAsStringAsync().Result);
                }
                else
                {
                    Console.WriteLine("Could not connect to: " + response.Content.ReadAsStringAsync().Result);
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("Could not connect to: " + req.responseUrl + "Details: " + e.Message);
            }            

        }

        /// <summary>
        /// Fills a new IdentitySettings from the XML. Style, host and IdUser are read by indexing
        /// [0] directly, so a missing element throws. The empty catch then returns the object with
        /// only the fields set so far, and the rest keep their defaults (0 or empty string).
        /// </summary>
        private static IdentitySettings ParseFromStream(FileStream fileStream)
        {
            IdentitySettings Identity = new IdentitySettings();

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, external resources referenced by the document are not resolved
                // while loading.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(fileStream);

                XmlNodeList httpProxyStyle = xmlDoc.GetElementsByTagName("HttpProxyStyle");
                // Only the exact text "1" or "2" sets the style; anything else, such as " 1" or
                // "3", leaves 0, which sendResponse treats as no proxy change.
                if (httpProxyStyle[0].InnerText.Equals("1"))
                {
                    Identity.HttpProxyStyle = int.Parse(httpProxyStyle[0].InnerText);
                }
                else if (httpProxyStyle[0].InnerText.Equals("2"))
                {
                    Identity.HttpProxyStyle = int.Parse(httpProxyStyle[0].InnerText);
                }
                XmlNodeList HttpProxyHost = xmlDoc.GetElementsByTagName("HttpProxyHost");
                string HttpProxyHostValue = HttpProxyHost[0].InnerText;
                if (!string.IsNullOrEmpty(HttpProxyHostValue))
                {
                    Identity.HttpProxyHost = HttpProxyHostValue;
                }
                XmlNodeList HttpProxyPort = xmlDoc.GetElementsByTagName("HttpProxyPort");
                int HttpProxyPortValue = 0;
                // The port element is optional: absent, unparsable or non-positive text all keep
                // the default 0.
                if (HttpProxyPort.Count > 0)
                {
                    int.TryParse(HttpProxyPort[0].InnerText, out HttpProxyPortValue);
                }
                if (HttpProxyPortValue > 0)
                {
                    Identity.HttpProxyPort = HttpProxyPortValue;
                }

                // IdUser is read last, so a throw in any earlier lookup leaves it empty, and
                // verifyUserIdConnect accepts an empty IdUser for any user.
                XmlNodeList idUser = xmlDoc.GetElementsByTagName("IdUser");
                Identity.IdUser = idUser[0].InnerText;


            }
            catch (Exception ex)
            {
                
            }

           

            return Identity;
        }

        /// <summary>
        /// Strips the optional prefix, splits on '&amp;' and assigns each piece's value to the
        /// matching field. A piece with no '=', or with '=' first, is skipped. A repeated key
        /// overwrites the earlier value. Only the first '=' separates, so
        /// "appName=calc&amp;args=x=1" gives appName "calc" and args "x=1".
        /// </summary>
        static LaunchRequest parseCommandLine(String commandStr)
        {
            LaunchRequest res = new LaunchRequest();

            if (commandStr.StartsWith(PELSANO_PROTOCOL))
            {
                commandStr = commandStr.Substring(PELSANO_PROTOCOL.Length);
            }
            
            String[] parameters = commandStr.Split('&');
            for (int i=0; i<parameters.Length; i++)
            {
                String p = parameters[i];
                int idx = p.IndexOf("=");
                if (idx >= 1)
                {
                    String paramKey = p.Substring(0, idx);
                    String paramValue = p.Substring(idx + 1);
                    
                    switch (paramKey)
                    {
                        case "appName":
                            res.appName = paramValue;
                            break;
                        case "appId":
                            res.appId = paramValue;
                            break;
                        case "responseUrl":
                            res.responseUrl = paramValue;
                            break;
                        case "userId":
                            res.userId = paramValue;
                            break;
                        case "args":
                            res.args = paramValue;
                            break;
                        default:
                            // Unknown keys are printed and otherwise ignored.
                            Console.WriteLine("Unrecognized argument: " + paramKey);
                            break;
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Steps run in a fixed order: resolve the path, choose a status, start the process only on
        /// SUCCESS, then post the status. The possible statuses are SUCCESS, APP_NOT_FOUND,
        /// USER_NOT_SAME_DKT_LAUNCHER and DKT_LAUNCHER_OFF.
        /// </summary>
        static void startApp(String commandLine)
        {
            LaunchRequest req = parseCommandLine(commandLine);
            // A ':' at index 1, as in "C:\Tools\x.exe", marks an absolute path that is used as
            // given. Any other name, such as "notepad", goes through getFullAppPath, which may
            // return null.
            if (req.appName.IndexOf(":") != 1)
            {
                try
                {
                    // If resolution throws, the trace is printed, a 60-second pause follows, and
                    // the unresolved name is kept.
                    req.appName = getFullAppPath(req.appName);
                }
                catch (Exception ex)
                {                     
                    Console.WriteLine("Exception getting full app path: " + ex.StackTrace);
                    System.Threading.Thread.Sleep(60000);

                    
                }
            }
        

            // With a userId, the launcher process must be running and the config's IdUser must
            // match before the file check. Without a userId, only the file check decides.
            if (!string.IsNullOrEmpty(req.userId))
            {

                int launcherProcEntries = System.Diagnostics.Process.GetProcessesByName("ThickSSO").Length;
                if (launcherProcEntries > 0)
                {
                    if (!verifyUserIdConnect(req.userId))
                    {
                        // On a user mismatch, every process with that name is killed before the
                        // status is set.
                        Process[] processes = System.Diagnostics.Process.GetProcessesByName("ThickSSO");
                        foreach (System.Diagnostics.Process p in processes)
                        {
                            p.Kill();
                        }
                       
                        req.status = "USER_NOT_SAME_DKT_LAUNCHER";
                    }
                    else
                    {
                        // File.Exists returns false for a null path, so a name getFullAppPath
                        // could not resolve yields APP_NOT_FOUND.
                        bool targetAppExists = System.IO.File.Exists(req.appName);
                        req.status = targetAppExists ? "SUCCESS" : "APP_NOT_FOUND";
                    }
                }
                else
                {
                    req.status = "DKT_LAUNCHER_OFF";
                }
            }
            else
            {
                bool targetAppExists = System.IO.File.Exists(req.appName);
                req.status = targetAppExists ? "SUCCESS" : "APP_NOT_FOUND";
            }
            
            if (req.status.Equals("SUCCESS"))
            {
                Console.WriteLine("Starting : " + req.appName + " " + req.args);

                ProcessStartInfo pProcess = new System.Diagnostics.ProcessStartInfo();
                pProcess.CreateNoWindow = false;
                // Without shell execution, FileName must be an executable file. Shortcut names
                // were already replaced by their target path in getFullAppPath.
                pProcess.UseShellExecute = false;
                pProcess.FileName = req.appName;
                pProcess.WindowStyle = ProcessWindowStyle.Hidden;
                pProcess.Arguments = req.args;

                System.Diagnostics.Process.Start(pProcess);

            }
            else
            {
                // Printed for every non-SUCCESS status, including a user mismatch or the launcher
                // not running.
                Console.WriteLine("Executable not found for: " + commandLine);
            }
            // Runs for both outcomes, so the response URL receives whichever status was chosen.
            sendResponse(req);

            
        }

        /// <summary>
        /// Returns true when the config file exists and its IdUser is empty or equals the given id
        /// exactly (case-sensitive). Returns false when the file is missing or the ids differ.
        /// </summary>
        static bool verifyUserIdConnect(string idUserIdentity)
        {
            string fileParamPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/ThickSSO/AppInvokerConfig.xml";
            if (System.IO.File.Exists(fileParamPath))
            {
                using (FileStream fileStream = System.IO.File.OpenRead(fileParamPath))
                {
                    IdentitySettings IdentityParameters = ParseFromStream(fileStream);

                    if (!string.IsNullOrEmpty(IdentityParameters.IdUser))
                    {
                        if (IdentityParameters.IdUser.Equals(idUserIdentity))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Strips one trailing slash or backslash, then tries shortcuts before executables.
        /// "notepad" tries "notepad.lnk" and then "notepad.exe" on PATH; "x.lnk" only searches
        /// shortcuts, and "x.exe" only searches PATH. Suffix checks are case-sensitive, so "X.EXE"
        /// becomes "X.EXE.lnk" and then "X.EXE.exe". Returns null if nothing matched.
        /// </summary>
        static String getFullAppPath(String appName)
        {

            if (appName.EndsWith("/") || appName.EndsWith("\\")) {
                appName = appName.Substring (0, appName.Length - 1);
            }

            String fullPath = null;

            bool hasExeExtension = appName.EndsWith(".exe");
            bool hasLnkExtension =  appName.EndsWith(".lnk");
            bool hasExtension = hasExeExtension || hasLnkExtension; 
            if ( hasLnkExtension || !hasExtension) {

                String linkName = hasLnkExtension? appName : appName + ".lnk";
                fullPath = checkLinks(linkName);
            }
            
            
            if (fullPath == null) {
                if (hasExeExtension || !hasExtension) {                    
                    String exeName = hasExeExtension ? appName : appName + ".exe";
                    fullPath = checkUserPath(exeName);
                }
            }

            return fullPath;
        }

        /// <summary>
        /// Loads a .lnk through the ShellLinkFile type, optionally from a copy in the temp folder.
        /// It returns null after printing the path if anything throws.
        /// </summary>
        static ShellLinkFile getShellifyLink(String path, bool makeTempFile)
        {
            ShellLinkFile result = null;
            try {
                if (makeTempFile) {
                    String tmpPath = Path.GetTempPath() + "/templink.lnk";
                    File.Copy(path, tmpPath, true);
                    path = tmpPath;
                }
                result = ShellLinkFile.Load(path);
            } catch (System.UnauthorizedAccessException e) {
                Console.WriteLine("Unauthorized access: " + path);
            }catch (Exception e){
                Console.WriteLine("Cannot access: " + path);
            }
            return result;
        }

        /// <summary>
        /// Resolves a .lnk through the Shell COM objects: it creates the object for this CLSID,
        /// opens the link's folder, finds the item by file name and returns its link object. The
        /// result is null if the item is missing or any step throws. With makeTempFile, the link is
        /// first copied over a fixed temp-folder name and that copy is read instead.
        /// </summary>
        static Shell32.ShellLinkObject getShortcut(String path, bool makeTempFile)
        {
            Shell32.ShellLinkObject result = null;
            try
            {
                if (makeTempFile)
                {
                    String tmpPath = Path.GetTempPath() + "/templink.lnk";
                    File.Copy(path, tmpPath, true);
                    path = tmpPath;
                }
                Type objType = Type.GetTypeFromCLSID(new Guid("13709620-C279-11CE-A49E-444553540000"));

                Shell32.Shell shell = (Shell32.Shell)Activator.CreateInstance(objType);
                Shell32.Folder folder = shell.NameSpace(Path.GetDirectoryName(path));
                Shell32.FolderItem folderItem = folder.ParseName(Path.GetFileName(path));
                if (folderItem != null)
                {
                    result = (Shell32.ShellLinkObject)folderItem.GetLink;
                }
            }
            catch (System.UnauthorizedAccessException e)
            {
                Console.WriteLine("Unauthorized access: " + path);
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot access: " + path);
            }
            return result;
        }

        /// <summary>
        /// Recursively searches the user desktop, the common desktop and the Start Menu Programs
        /// folder under common application data for files named linkName. It returns the target
        /// path of the first link that resolves, or null. A folder that cannot be listed is
        /// skipped.
        /// </summary>
        static String checkLinks(String linkName)
        {
            String userDesktop = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            String desktop = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            String startMenu = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Microsoft/Windows/Start Menu/Programs";
            String[] dirs = { userDesktop , desktop, startMenu };
            
                       
            foreach (String dir in dirs) {
                String[] matchingFileNames = null;
                try {
                    matchingFileNames = System.IO.Directory.GetFiles(dir, linkName, System.IO.SearchOption.AllDirectories);
                } catch(Exception e) {
                    Console.WriteLine("No access to " + dir);
                    continue;
                }

                Console.WriteLine("check : " + dir + ", " + matchingFileNames.Length);

                // Only the first match in each folder is read through the temp copy; later matches
                // in that folder are read in place.
                bool makeTempFile = true;

                foreach (String linkFile in matchingFileNames) {
                    Shell32.ShellLinkObject shortcut = getShortcut(linkFile, makeTempFile);
                    // A link that fails to load or has a null target is skipped, and the next
                    // match is tried.
                    if (shortcut != null && shortcut.Path != null)
                    {
                        return (shortcut.Path);
                    }

                    makeTempFile = false;
                }
                
            }

            return null;            
        }
      
        /// <summary>
        /// Joins each ';'-separated PATH entry with '/' and the name, and returns the first
        /// existing file. An empty entry, such as one from a trailing ';', checks the name against
        /// the current directory. If no entry matches, the current directory is checked once more,
        /// and the name is returned trimmed.
        /// </summary>
        static String checkUserPath(String appName)
        {
            String pathVariable = Environment.GetEnvironmentVariable("PATH");
            foreach (String path in pathVariable.Split(';'))
            {                
                if (!String.IsNullOrEmpty(path)) {
                    String maybe = path + "/" + appName;
                    if (File.Exists(maybe))
                    {
                        return (maybe);
                    }
                } else {
                    // Current dir
                    if (File.Exists(appName))
                    {
                        return (appName.Trim());
                    }
                }
            }

            // Try Current dir (for programs not in the path!)
            if (File.Exists(appName))
            {
                return (appName.Trim());
            }
            return null;
        }
    
        /// <summary>
        /// Appends the name directly to the Windows and System folder paths with no separator, so
        /// it only matches when appName starts with one, such as "\notepad.exe". Returns the first
        /// existing path or null.
        /// </summary>
        static String checkStandardDirs(String appName) {
            // Check in standard windows dirs.
            
            String path = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + appName;
             if (File.Exists(path))
                   {
                       return(path);
                   }


             path = Environment.GetFolderPath(Environment.SpecialFolder.System) + appName;
             if (File.Exists(path))
                   {
                       return(path);
                   }

             return null;
        }

    }


    /// <summary>
    /// Carries one launch from parseCommandLine through startApp to sendResponse. Fields default to
    /// empty strings, so parameters absent from the command are empty rather than null; status is
    /// set by startApp.
    /// </summary>
    class LaunchRequest
    {
        public String appId = "";
        public String userId = "";
        public String responseUrl = "";
        public String args = "";
        public String appName = "";
        public String status = "";
    }

    /// <summary>
    /// Values read by ParseFromStream. HttpProxyStyle 1 selects the system default proxy, 2 selects
    /// the host and port here, and 0 leaves the proxy unchanged.
    /// </summary>
    public class IdentitySettings
    {
        public int HttpProxyStyle;
        public string HttpProxyHost = string.Empty;
        public int HttpProxyPort;
        public string IdUser = string.Empty;
    }

}
