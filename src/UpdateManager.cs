/*
 * Brings the files of an installed service up to date from a web server, in the order Main calls
 * the public methods: a random wait, then finding the install folder, then reading a user ID from
 * that folder's config file, then fetching a manifest of file names and MD5 hashes, then
 * downloading changed files and swapping them in. The steps pass results through fields: the
 * folder path, the user ID and the manifest each feed later steps, so the call order matters.
 * GetUpdateLastSteps ends the process, so any step that calls it early stops the run there, after
 * restarting the service when the manifest asks for it.
 */
using System;
using System.Collections;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using System.Xml;
using System.Collections.Generic;

namespace MelvoLix
{
    class UpdateManager
    {
        /// <summary>
        /// Set by the constructor from the command line; /nodelay skips the wait and /debug turns
        /// on console messages.
        /// </summary>
        private bool _nodelay = false;
        private bool _debug = false;
        private Process _UpdateProcess = null;
        private string _UpdateServicePath = String.Empty;
        private string _UpdateServicePathConfig = String.Empty;
        private string _UpdateServiceUserID = String.Empty;
        /// <summary>
        /// Suffix for downloaded copies, which sit beside the originals until verified and then
        /// replace them.
        /// </summary>
        private string _UpdateServiceFileExtension = Properties.Settings.Default.UpdateServiceFileExtension;
        /// <summary>
        /// Upper-cased words that count as true; item 0 also serves as the marker stored in
        /// _UpdateFileDownloaded. For a setting of "true|yes" the array is {"TRUE", "YES"}.
        /// </summary>
        private string[] _UpdateServiceBooleanValues = Properties.Settings.Default.UpdateServiceXMLElementRestartValues.ToUpper().Split('|');
        private bool _UpdateIsSuccessful = true;
        /// <summary>
        /// Maps each file name downloaded in this run to the true marker; a name never added reads
        /// back as null, which Convert.ToString turns into an empty string.
        /// </summary>
        private Hashtable _UpdateFileDownloaded = new Hashtable();
        /// <summary>
        /// Names to fetch: files whose local hash differs from the manifest, plus files missing
        /// locally.
        /// </summary>
        private List<string> _UpdateServiceFiles = new List<string>();
        private UpdateManifest _UpdateManifest = new UpdateManifest();

        /// <summary>
        /// Each argument is compared in lower case, so /NoDelay also matches.
        /// </summary>
        public UpdateManager()
        {
            foreach (var x in Environment.GetCommandLineArgs())
            {
                if (x.ToLower().Equals("/nodelay")) { _nodelay = true; }
                if (x.ToLower().Equals("/debug")) { _debug = true; }
            }
        }

        public void GetUpdateDelay()
        {
            int delay = Properties.Settings.Default.UpdateSecondsDelay;
            // Random.Next excludes its upper bound, so a setting of 300 gives a wait of 0 to 299
            // seconds; a setting of 0 gives 0, and a negative one throws.
            delay = GetRandomNumber(delay);
            if (_nodelay)
            {
                if (_debug) { Console.WriteLine("/nodelay on"); }
                delay = 0;
            }
            Thread.Sleep(delay * 1000);
        }

        public void GetUpdateInstallationDirectory()
        {
            string include = Properties.Settings.Default.UpdateServiceNameInclude.ToUpper();
            string exclude = Properties.Settings.Default.UpdateServiceNameExclude.ToUpper();
            string name = String.Empty;
            string registryPath = "Software\\JaldaZaSMARTUpdater";
            string installDir = String.Empty;

            Process[] processes = Process.GetProcesses();
            // A name must contain the include text and not the exclude text, both upper-cased;
            // when several processes match, the last one found wins.
            foreach (var p in processes)
            {
                name = p.ProcessName.Trim().ToUpper();
                if (name.Contains(include) && !name.Contains(exclude))
                {
                    _UpdateServicePath = p.StartInfo.WorkingDirectory;
                    _UpdateServicePathConfig = _UpdateServicePath + "\\" + Properties.Settings.Default.UpdateServiceFileConfig;
                    _UpdateProcess = p;
                }
            }

            try
            {
                if (_debug)
                {
                    Console.WriteLine("Looking for InstallDir");
                }
                // When the key exists, its InstallDir value becomes the working directory; a
                // missing value or directory throws and is caught, leaving the working directory
                // as it was.
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(registryPath);
                if (registryKey != null)
                {
                    installDir = (string) registryKey.GetValue("InstallDir");
                    Console.WriteLine(installDir);
                    Directory.SetCurrentDirectory(installDir);
                }
            }
            catch
            {
                if (_debug)
                {
                    Console.WriteLine("Caught exception looking for registry key");
                }
            }
            // The path is replaced here in every case, so the final install path is the working
            // directory: either the registry folder or the one the program started in.
            _UpdateServicePath = Environment.CurrentDirectory;
            if (_debug)
            {
                Console.WriteLine("Current working directory is {0}", _UpdateServicePath);
            }
        }

        public void GetUpdateInstallationUser()
        {
            // Depends on _UpdateServicePath from GetUpdateInstallationDirectory, so that step must
            // run first.
            string filename = _UpdateServicePath + "\\" + Properties.Settings.Default.UpdateServiceFileConfig;

            XmlDocument xdoc = new XmlDocument();
            xdoc.Load(filename);
            XmlNodeList nodes = xdoc.GetElementsByTagName(Properties.Settings.Default.UpdateServiceXMLElementJaldazaSection);
            // Only the first matching element is read; if the element or attribute is missing, the
            // indexing throws and nothing here catches it.
            string parameters = nodes[0].Attributes[Properties.Settings.Default.UpdateServiceXMLElementParameters].InnerText;

            CryptoUtility cryptoUtility = new CryptoUtility();
            string decrypt = cryptoUtility.DecryptData(parameters);

            // The decrypted text holds fields separated by NUL characters, and the user ID is the
            // first; for "abc\0xyz" the ID is "abc". A failed decryption returns an empty string,
            // which has no NUL, so the ID is empty.
            if (decrypt.Contains("\0"))
            {
                _UpdateServiceUserID = decrypt.Split("\0".ToCharArray())[0];
            }
            else
            {
                _UpdateServiceUserID = string.Empty;
            }
        }

        public void GetUpdateManifest()
        {
            // build variables
            string cTagFile = Properties.Settings.Default.UpdateServiceXMLElementFile;
            string cTagRestart = Properties.Settings.Default.UpdateServiceXMLElementRestart;
            string cMD5Tag = Properties.Settings.Default.UpdateServiceXMLNodeMD5.ToUpper().Trim();

            // build web request objects
            HttpWebResponse webResponse = GetWebResponse(_UpdateServiceUserID,
                Properties.Settings.Default.UpdateServiceRequestMethodManifest, false, String.Empty);

            // load the manifest
            XmlDocument xmlDocument = new XmlDocument();
            // The manifest is parsed straight from the response stream, which must be read before
            // the response is closed on the next line.
            xmlDocument.Load(webResponse.GetResponseStream());
            webResponse.Close();

            // get a list of all the files to handle
            XmlNodeList xmlList = xmlDocument.GetElementsByTagName(cTagFile);

            // assign values to list
            UpdateFile[] updateFile = new UpdateFile[xmlList.Count];
            // Tracks the next free slot; the array has exactly one slot per file element.
            int rowCount = 0;
            foreach (XmlNode node in xmlList)
            {
                UpdateFile updateFileObj = new UpdateFile();
                // Each file element holds a hash and a name in either order: if the first child's
                // tag contains the MD5 tag text, it holds the hash and the last child holds the
                // name, otherwise the reverse.
                if (node.FirstChild.Name.ToUpper().Contains(cMD5Tag))
                {
                    updateFileObj.MD5 = node.FirstChild.InnerXml;
                    updateFileObj.Name = node.LastChild.InnerXml;
                }
                else
                {
                    updateFileObj.Name = node.FirstChild.InnerXml;
                    updateFileObj.MD5 = node.LastChild.InnerXml;
                }
                updateFile[rowCount] = updateFileObj;
                rowCount++;
            }

            // check for restart node
            xmlList = xmlDocument.GetElementsByTagName(cTagRestart);
            _UpdateManifest.Files = updateFile;
            // The first restart element's text is true when it matches a configured true-word; if
            // the manifest has no such element, xmlList[0] is null and this throws.
            _UpdateManifest.ForceRestart = GetBooleanFromString(xmlList[0].FirstChild.Value);

            // check to see if we have any reason to continue
            if (_UpdateManifest.Files.Length < 1)
            {
                // An empty file list ends the process here, restarting the service only if the
                // manifest asked for it.
                GetUpdateLastSteps();
            }
        }

        public void GetUpdateFiles()
        {
            DirectoryInfo dir = new DirectoryInfo(_UpdateServicePath);
            // Snapshot of the top-level files in the install folder, taken once before any
            // download.
            FileInfo[] files = dir.GetFiles();
            FileInfo file;
            string downloadFile = String.Empty;
            bool flag;

            // get a list of files to update
            foreach (UpdateFile updateFile in _UpdateManifest.Files)
            {
                flag = false;
                // a name that holds a folder would be written and copied outside the install folder
                if (updateFile.Name.IndexOfAny(new[] { '\\', '/' }) >= 0)
                {
                    GetUpdateLastSteps();
                }
                for (int i = 0; i < files.Length; i++)
                {
                    file = files[i];
                    // Names match without regard to case, but hashes are compared as exact
                    // strings; GetMD5HashFromFile gives lowercase hex, so an upper-case manifest
                    // hash never matches and that file is fetched every run.
                    if (file.Name.ToUpper() == updateFile.Name.ToUpper())
                    {
                        flag = true;
                        if (GetMD5HashFromFile(file.FullName) != updateFile.MD5)
                        {
                            _UpdateServiceFiles.Add(file.Name);
                            // Storing item 0 of the true-words guarantees GetBooleanFromString
                            // reads it back as true during verification.
                            _UpdateFileDownloaded[updateFile.Name] = _UpdateServiceBooleanValues[0];
                        }
                    }
                }
                if (!flag)
                {
                    _UpdateServiceFiles.Add(updateFile.Name);
                    _UpdateFileDownloaded[updateFile.Name] = _UpdateServiceBooleanValues[0];
                }
            }

            // if no files need to be downloaded, then exit
            if (_UpdateServiceFiles.Count < 1)
            {
                // Nothing differs from the manifest, so the run ends here.
                GetUpdateLastSteps();
            }

            // download files
            foreach (string fileName in _UpdateServiceFiles)
            {
                HttpWebResponse webResponse = GetWebResponse(_UpdateServiceUserID, Properties.Settings.Default.UpdateServiceRequestMethodFile, true, fileName);
                Stream stream = webResponse.GetResponseStream();
                Byte[] fileBytes = GetByteArrayFromStream(stream);
                webResponse.Close();

                // create file
                downloadFile = _UpdateServicePath + "\\" + fileName + _UpdateServiceFileExtension;
                // FileMode.Create truncates any copy left by an earlier run.
                BinaryWriter writer = new BinaryWriter(File.Open(downloadFile, FileMode.Create));
                writer.Write(fileBytes);
                writer.Close();
            }

            // verify files downloaded is correct
            foreach (UpdateFile updateFile in _UpdateManifest.Files)
            {
                downloadFile = _UpdateServicePath + "\\" + updateFile.Name + _UpdateServiceFileExtension;
                // Only files fetched in this run are hashed again; any mismatch marks the whole
                // update as failed.
                if (GetBooleanFromString(Convert.ToString(_UpdateFileDownloaded[updateFile.Name])))
                {
                    if (GetMD5HashFromFile(downloadFile) != updateFile.MD5)
                    {
                        _UpdateIsSuccessful = false;
                    }
                }
            }

            // check to see if there were any errors
            if (!_UpdateIsSuccessful)
            {
                // A bad download ends the process before any original is replaced; the downloaded
                // copies stay on disk.
                GetUpdateLastSteps();
            }
            else if (_UpdateManifest.Files.Length > 0)
            {
                // The GUI processes and the service are shut down before the copy below, which
                // overwrites files in their folder.
                KillGUIProcess();
                StopService();
            }

            // overwrite the updated files to the current folder
            foreach (UpdateFile updateFile in _UpdateManifest.Files)
            {
                downloadFile = _UpdateServicePath + "\\" + updateFile.Name + _UpdateServiceFileExtension;
                file = new FileInfo(downloadFile);
                if (file.Exists)
                {
                    // Each downloaded copy overwrites the original of the same name and is then
                    // removed.
                    file.CopyTo(_UpdateServicePath + "\\" + updateFile.Name, true);
                    file.Delete();
                }
            }

            // indicates to restart the service
            if (_UpdateManifest.Files.Length > 0)
            {
                // This branch always runs when reached, since an empty list ended the run earlier;
                // setting ForceRestart makes the GetUpdateLastSteps call that Main makes next
                // restart the service.
                _UpdateManifest.ForceRestart = true;
            }
        }

        public void GetUpdateLastSteps()
        {
            // Stopping first means a running service is restarted, and a stopped one is simply
            // started.
            if (_UpdateManifest.ForceRestart)
            {
                StopService();
                StartService();
            }

            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.GetTotalMemory(true);
            // The exit code is always 0, whether the update was applied, failed or had nothing to
            // do.
            Environment.Exit(0);
        }

        private HttpWebResponse GetWebResponse(string userName, string method, bool isFileRequest, string fileName)
        {
            // build variables
            string stringEncoded;
            byte[] bytes;
            string url = Properties.Settings.Default.UpdateServiceRequestURL;
            // Every request posts the same three form fields, and a manifest request sends an
            // empty file name. EscapeDataString leaves only ASCII characters, so ASCII encoding
            // loses nothing.
            stringEncoded = "user=" + Uri.EscapeDataString(userName) + "&method=" + Uri.EscapeDataString(method) + "&file=" + Uri.EscapeDataString(fileName);
            bytes = Encoding.ASCII.GetBytes(stringEncoded);

            // build web request objects
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/x-www-form-urlencoded";
            webRequest.ContentLength = bytes.Length;
            Stream outs = webRequest.GetRequestStream();
            outs.Write(bytes, 0, bytes.Length);
            outs.Close();
            // GetResponse throws a WebException for an HTTP error status; the caller must close
            // the returned response.
            return (HttpWebResponse)webRequest.GetResponse();
        }

        protected String GetMD5HashFromFile(String fileName)
        {
            FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] retVal = md5.ComputeHash(file);
            file.Close();

            StringBuilder sb = new StringBuilder();
            // Each hash byte becomes two lowercase hex digits, so 0x0A gives "0a" and the whole
            // hash is 32 characters.
            for (int i = 0; i < retVal.Length; i++)
            {
                sb.Append(retVal[i].ToString("x2"));
            }
            return sb.ToString();
        }

        private int GetRandomNumber(int integerPossibleNumbers)
        {
            Random generator = new Random();
            return generator.Next(0, integerPossibleNumbers);
        }

        private bool GetBooleanFromString(string stringValue)
        {
            foreach (string item in _UpdateServiceBooleanValues)
            {
                // Matching ignores case; with true-words "TRUE|YES", "yes" returns true and "no"
                // returns false. A null argument throws.
                if (item.ToUpper() == stringValue.ToUpper()) return true;
            }
            return false;
        }

        private static Byte[] GetByteArrayFromStream(Stream stream)
        {
            byte[] buffer = new byte[32768];
            using (MemoryStream ms = new MemoryStream())
            {
                while (true)
                {
                    // Reads in 32 KB chunks until Read returns 0 at the end of the stream, then
                    // returns everything gathered.
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                        return ms.ToArray();
                    ms.Write(buffer, 0, read);
                }
            }
        }

        private void StopService()
        {
            // Every exception, including one for an unknown service name, is swallowed, so a
            // failed stop does not end the update.
            try
            {
                string serviceName = Properties.Settings.Default.SmartAgentServiceName;
                ServiceController controller = new ServiceController(serviceName, Environment.MachineName);
                // Only a running or starting service is stopped, and only if it accepts stop
                // requests; otherwise nothing happens.
                if ((controller.Status.Equals(ServiceControllerStatus.Running)) || (controller.Status.Equals(ServiceControllerStatus.StartPending)))
                {
                    if (controller.CanStop)
                    {
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped);
                        // After the service reports stopped, a further 40-second wait passes
                        // before returning.
                        Thread.Sleep(40000);
                        controller.Dispose();
                    }
                }
            }
            catch { }
        }

        private void KillGUIProcess()
        {
            string include = Properties.Settings.Default.UpdateGUINameInclude.ToUpper();
            string name = String.Empty;

            Process[] processes = Process.GetProcesses();
            foreach (var p in processes)
            {
                name = p.ProcessName.Trim().ToUpper();

                // Matches any process whose upper-cased name contains the setting text, so several
                // may be killed; each is waited on until it exits.
                if (name.Contains(include))
                {
                    try
                    {
                        p.Kill();
                        p.WaitForExit();
                    }
                    catch (InvalidOperationException) { } // it has exited already
                }
            }
        }

        private void StartService()
        {
            string serviceName = Properties.Settings.Default.SmartAgentServiceName;
            ServiceController controller = new ServiceController(serviceName, Environment.MachineName);
            // Starts a stopped or stopping service without waiting for it to run; unlike in
            // StopService, errors here are not caught.
            if ((controller.Status.Equals(ServiceControllerStatus.Stopped)) || (controller.Status.Equals(ServiceControllerStatus.StopPending)))
            { controller.Start(); }
            controller.Dispose();
        }
    }
}
