/*
 * Shows a borderless progress window that downloads, installs or uninstalls one mod on a
 * background task. On load, the task installs a package already in the Packages folder, or
 * downloads it first and installs it when the download completes, or uninstalls it. Label and
 * progress-bar updates run off the UI thread, so they go through Invoke. Installing lists the
 * archive entries, picks a target folder under the game directory for each one, extracts it with
 * 7z.exe and records every placed file under a random key in installLog.xml. Uninstalling reads
 * that log back to delete the recorded files, then the form closes itself after a short pause.
 */
using AMSMM.Properties;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Mime;
using System.Windows.Forms;
using System.Xml.Linq;
using Path = System.IO.Path;

namespace AMSMM
{
    public partial class DownloadForm : Form
    {
        private static string modInstallInfoFile = "installLog.xml";
        /// <summary>
        /// Built once from the startup folder. The file must already exist with an installLog root
        /// holding modsLog and filesLog children, because every log read and write loads it
        /// directly.
        /// </summary>
        private static string modInstallInfoFileFullPath = Application.StartupPath + @"\Packages\" + modInstallInfoFile;
        /// <summary>
        /// Negated point where the drag started inside the title label. Adding it to the screen
        /// cursor position gives the new form location.
        /// </summary>
        private Point mouseOffset;
        private bool isMouseDown = false;
        /// <summary>
        /// Replaced by DownloadMod with the client that runs the actual download, so the close
        /// button cancels that active client.
        /// </summary>
        private WebClient webClient = new WebClient();
        /// <summary>
        /// lastUpdate, lastBytes and startTime feed the speed and elapsed-time labels. lastBytes of
        /// 0 marks that no baseline sample has been taken yet.
        /// </summary>
        private DateTime lastUpdate;
        private DateTime startTime;
        private long lastBytes = 0;
        Mod lMod;
        string lTask;

        /// <summary>
        /// Stores the mod and the task word that DownloadForm_Load switches on. It also starts the
        /// elapsed-time clock at construction, before any download begins.
        /// </summary>
        public DownloadForm(Mod mod, string task)
        {
            InitializeComponent();
            lMod = mod;
            lTask = task;
            startTime = DateTime.Now;
            modLabel.Text = mod.name;
        }

        /// <summary>
        /// Runs the chosen job on a thread-pool task so the window stays responsive. Any task word
        /// other than "Install" or "Uninstall" does nothing, and the form stays open.
        /// </summary>
        private void DownloadForm_Load(object sender, EventArgs e)
        {
            System.Threading.Tasks.Task t = new System.Threading.Tasks.Task(() =>
            {
                if (lTask == "Install")
                {
                    // If a package with the mod's file name is already in Packages, the download
                    // is skipped and installation starts directly.
                    if (File.Exists(Application.StartupPath + @"\Packages\" + lMod.fileName))
                    {
                        InstallMod(lMod);
                    }
                    else
                    {
                        DownloadMod(lMod);
                    }
                }
                else if (lTask == "Uninstall")
                {
                    UninstallMod(lMod);
                }
            });
            t.Start();
        }
        /// <summary>
        /// Starts a drag of the borderless window from its title label. Only the left button does
        /// this.
        /// </summary>
        private void topLabel_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Stores the click point inside the label, negated. For example, a click at (100,
                // 10) gives an offset of (-100, -10).
                int mouseOffsetX = -e.X;
                int mouseOffsetY = -e.Y;
                mouseOffset = new Point(mouseOffsetX, mouseOffsetY);
                isMouseDown = true;
            }
        }
        /// <summary>
        /// While dragging, the form is moved so the cursor keeps the same spot under it. With the
        /// offset (-100, -10) and the cursor at screen (500, 300), the form moves to (400, 290).
        /// </summary>
        private void topLabel_MouseMove(object sender, MouseEventArgs e)
        {
            if (isMouseDown)
            {
                Point mousePos = Control.MousePosition;
                mousePos.Offset(mouseOffset.X, mouseOffset.Y);
                Location = mousePos;
            }
        }

        private void topLabel_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                isMouseDown = false;
            }
        }
        /// <summary>
        /// Swaps the close image for its hover variant. MouseLeave restores the normal image.
        /// </summary>
        private void XButton_MouseEnter(object sender, EventArgs e)
        {
            XButton.BackgroundImage = Resources.X_MO;
        }
        private void XButton_MouseLeave(object sender, EventArgs e)
        {
            XButton.BackgroundImage = Resources.X;
        }
        /// <summary>
        /// Cancels any running download before closing. The completed handler then sees Cancelled
        /// and deletes the partial file.
        /// </summary>
        private void XButton_Click(object sender, EventArgs e)
        {
            webClient.CancelAsync();
            Close();
        }
        /// <summary>
        /// Turns cumulative byte counts from progress events into a speed shown at most once per
        /// second. The first call only records a baseline.
        /// </summary>
        private void UpdateSpeedLabel(long bytes)
        {
            if (lastBytes == 0)
            {
                lastUpdate = DateTime.Now;
                lastBytes = bytes;
                return;
            }
            var currentTime = DateTime.Now;
            var timeSpan = currentTime - lastUpdate;
            var updateBytes = bytes - lastBytes;
            // Samples less than a second apart are ignored without moving the baseline. This lets
            // bytes pile up until a full second has passed.
            if (timeSpan.TotalSeconds >= 1)
            {
                var bytesPerSecond = (long)(updateBytes / timeSpan.TotalSeconds);
                // bytesPerSecond / 1000 is integer division done before the float conversion. So
                // 2,345,678 B/s gives 2345, which shows as 2.3 Mb/s after the second division and
                // rounding; 850,999 B/s shows as 850 Kb/s.
                float kBytesPerSecond = bytesPerSecond / 1000;
                if (kBytesPerSecond < 1000)
                {
                    speedLabel.Invoke(new MethodInvoker(() => speedLabel.Text = kBytesPerSecond.ToString() + " Kb/s"));
                }
                else
                {
                    float mBytesPerSecond = kBytesPerSecond / 1000;
                    speedLabel.Invoke(new MethodInvoker(() => speedLabel.Text = Math.Round(mBytesPerSecond, 1).ToString() + " Mb/s"));
                }
                lastBytes = bytes;
                lastUpdate = currentTime;
            }
        }
        /// <summary>
        /// Shows the time since the form was constructed as hours:minutes:seconds.milliseconds. For
        /// example, 75.5 seconds shows as 00:01:15.500.
        /// </summary>
        private void UpdateTimeLabel(int progressPercentage)
        {
            TimeSpan timeSinceStart = DateTime.Now - startTime;
            timeLabel.Invoke(new MethodInvoker(() => timeLabel.Text = timeSinceStart.ToString(@"hh\:mm\:ss\.fff")));
        }
        /// <summary>
        /// Fetches the mod archive into the Packages folder asynchronously. Progress events drive
        /// the speed, time and bar updates, and the completion handler either cleans up or hands
        /// off to InstallMod.
        /// </summary>
        private void DownloadMod(Mod mod)
        {
            topLabel.Invoke(new MethodInvoker(() => topLabel.Text = "Downloading..."));
            try
            {
                // Assigns the field as well as the local scope, so XButton_Click cancels this
                // client.
                using (webClient = new WebClient())
                {
                    Uri downloadUri = new Uri(mod.downloadLink);
                    webClient.DownloadProgressChanged += (s, e) => {
                        UpdateSpeedLabel(e.BytesReceived);
                        UpdateTimeLabel(e.ProgressPercentage);
                        // ProgressPercentage stays in 0–100, which matches the bar's default
                        // range.
                        downloadProgressBar.Invoke(new MethodInvoker(() => downloadProgressBar.Value = e.ProgressPercentage));
                    };
                    //Open file and get filename
                    Stream stream = webClient.OpenRead(mod.downloadLink);

                    string contentDisposition = webClient.ResponseHeaders["content-disposition"];
                    stream.Close();
                    string fileName = mod.fileName;
                    if (contentDisposition != null)
                    {
                        ContentDisposition disposition = new ContentDisposition(contentDisposition);
                        // GetFileName drops any directory part the server puts in the header name.
                        // This keeps the saved file directly inside Packages.
                        fileName = Path.GetFileName(disposition.FileName);
                    }

                    // Registered before DownloadFileAsync so the completion is not missed. On
                    // cancel or error the partial file is deleted and a message is shown.
                    webClient.DownloadFileCompleted += (s, e) =>
                     {
                         if (e.Cancelled)
                         {
                             File.Delete(Application.StartupPath + @"\Packages\" + fileName);
                             MessageBox.Show("Download has been cancelled.");
                         }
                         else if (e.Error != null)
                         {
                             File.Delete(Application.StartupPath + @"\Packages\" + fileName);
                             MessageBox.Show(e.Error.Message);
                         }
                         else
                         {
                             InstallMod(mod);
                         }

                     };
                    // Creates Packages on first use. It does nothing if the folder already exists.
                    Directory.CreateDirectory(Application.StartupPath + @"\Packages");

                    webClient.DownloadFileAsync(downloadUri, Application.StartupPath + @"\Packages\" + fileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Extracts each relevant archive entry into the game folder with 7z.exe and logs each
        /// placed file. It then sets mod.isInstalled and closes the form. It is async void and is
        /// called from the worker task or the download completion, so UI work goes through Invoke.
        /// </summary>
        private async void InstallMod(Mod mod)
        {
            topLabel.Invoke(new MethodInvoker(() => topLabel.Text = "Installing..."));
            speedLabel.Invoke(new MethodInvoker(() => speedLabel.Text = ""));
            timeLabel.Invoke(new MethodInvoker(() => timeLabel.Text = ""));
            string source = Application.StartupPath + @"\Packages\" + mod.fileName;
            string destination = "";
            int fileCount = 0;
            int fileCurrent = 0;
            bool installed = true;

            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            // Starts 7z.exe by name, so it must be found through the working directory or PATH.
            // The "e" command extracts the named entry without its stored folders into the -o
            // directory, and -y answers yes to prompts such as overwrites.
            processStartInfo.FileName = "7z.exe";
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            // A random file name with its dot removed gives an 11-character key. This key links
            // the mod element to all of its file elements in the log.
            string modKey = Path.GetRandomFileName().Replace(".", "");
            // Records the mod element before any file is extracted, so file elements always have a
            // mod entry to refer to.
            NewXmlEntry(modKey, mod.fileName);

            if (mod.fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using (var archive = ZipFile.Open(source, ZipArchiveMode.Read))
                {

                    // Sets the total used for the progress percentage.
                    foreach (var entry in archive.Entries)
                    {
                        if (!entry.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || !entry.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || !entry.Name.EndsWith(".psd", StringComparison.OrdinalIgnoreCase) || !entry.Name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || !entry.Name.EndsWith(".rar", StringComparison.OrdinalIgnoreCase) || !entry.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            fileCount++;
                        }
                    }
                    // fileCurrent counts every entry, including skipped ones, so the bar moves
                    // through the whole archive. With 40 entries, the 10th entry sets the bar to
                    // 25.
                    foreach (var entry in archive.Entries)
                    {
                        //Progress + 1 file
                        fileCurrent++;

                        // Skips documents, images, nested archives and folder entries (an empty
                        // Name), as well as any path containing a double quote, since quotes would
                        // break the quoted 7z arguments.
                        if (!entry.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !entry.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) && !entry.Name.EndsWith(".psd", StringComparison.OrdinalIgnoreCase) && !entry.Name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) && !entry.Name.EndsWith(".rar", StringComparison.OrdinalIgnoreCase) && !entry.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && entry.Name != "" && !entry.FullName.Contains("\""))
                        {
                            try
                            {
                                // Entries that already start at the game's top-level folders map
                                // one-to-one under the startup path. For example,
                                // GameData/Vehicles/X/car.veh goes to
                                // StartupPath\GameData\Vehicles\X.
                                if (entry.FullName.StartsWith("GameData", StringComparison.OrdinalIgnoreCase) || entry.FullName.StartsWith("rFm", StringComparison.OrdinalIgnoreCase))
                                {
                                    destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\" + entry.FullName));
                                    processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + entry.FullName + "\" -y";
                                    Process.Start(processStartInfo).WaitForExit();
                                }
                                //Scan folder
                                else
                                {
                                    // Otherwise the first matching keyword wins, in the order
                                    // checked. For example, Pack/GameData/Locations/a.gdb is cut
                                    // at "GameData" and lands in StartupPath\GameData\Locations.
                                    // Pack/Vehicles/B/b.veh is cut at "Vehicles" and lands under
                                    // GameData\Vehicles\B.
                                    if (entry.FullName.Contains("GameData"))
                                    {
                                        string subDirectory = entry.FullName.Substring(entry.FullName.IndexOf("GameData"));
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\" + subDirectory));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + entry.FullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }
                                    else if (entry.FullName.Contains("rFm"))
                                    {
                                        string subDirectory = entry.FullName.Substring(entry.FullName.IndexOf("rFm"));
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\" + subDirectory));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + entry.FullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }
                                    else if (entry.FullName.Contains("Locations"))
                                    {
                                        string subDirectory = entry.FullName.Substring(entry.FullName.IndexOf("Locations"));
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\GameData\" + subDirectory));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + entry.FullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }
                                    else if (entry.FullName.Contains("Shared"))
                                    {
                                        string subDirectory = entry.FullName.Substring(entry.FullName.IndexOf("Shared"));
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\GameData\" + subDirectory));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + entry.FullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }
                                    else if (entry.FullName.Contains("Sounds"))
                                    {
                                        string subDirectory = entry.FullName.Substring(entry.FullName.IndexOf("Sounds"));
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\GameData\" + subDirectory));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + entry.FullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }
                                    else if (entry.FullName.Contains("Talent"))
                                    {
                                        string subDirectory = entry.FullName.Substring(entry.FullName.IndexOf("Talent"));
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\GameData\" + subDirectory));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + entry.FullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }
                                    else if (entry.FullName.Contains("Vehicles"))
                                    {
                                        string subDirectory = entry.FullName.Substring(entry.FullName.IndexOf("Vehicles"));
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\GameData\" + subDirectory));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + entry.FullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }
                                    else if (mod.type == "track")
                                    {
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\GameData\Locations\" + entry.FullName));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + entry.FullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }
                                    else if (mod.type == "car")
                                    {
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\GameData\Vehicles\" + entry.FullName));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + entry.FullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }

                                }
                                // Logs the full path of the placed file under the mod key.
                                // Uninstall later deletes exactly these paths.
                                NewXmlEntry(modKey, mod.fileName, (destination + "\\" + entry.Name));
                                downloadProgressBar.Invoke(new MethodInvoker(() => downloadProgressBar.Value = fileCurrent * 100 / fileCount));
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(ex.Message);
                                installed = false;
                                break;
                            }
                        }
                    }
                }
            }
            else if (mod.fileName.EndsWith(".rar", StringComparison.OrdinalIgnoreCase))
            {
                // NUnrar is used here only to list the entries. The extraction itself also goes
                // through 7z.exe.
                NUnrar.Archive.RarArchive archive = NUnrar.Archive.RarArchive.Open(source);
                // Unlike the zip branch, the total is the raw entry count, and fileCurrent also
                // increments before the filter. So the bar reaches 100 on the last entry.
                fileCount = archive.Entries.Count;
                foreach (var entry in archive.Entries)
                {
                    string fileName = Path.GetFileName(entry.FilePath);
                    fileCurrent++;
                    if (!fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) && !fileName.EndsWith(".psd", StringComparison.OrdinalIgnoreCase) && !fileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) && !fileName.EndsWith(".rar", StringComparison.OrdinalIgnoreCase) && !fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {

                        string fullName = entry.FilePath;

                        // Entries with an empty file name or a double quote in the path are
                        // skipped, as in the zip branch.
                        if (fileName != "" && !fullName.Contains("\""))
                        {
                            try
                            {
                                // Uses the same destination rules as the zip branch, applied to
                                // the RAR entry path.
                                if (fullName.StartsWith("GameData", StringComparison.OrdinalIgnoreCase) || fullName.StartsWith("rFm", StringComparison.OrdinalIgnoreCase))
                                {
                                    destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\" + fullName));
                                    processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + fullName + "\" -y";
                                    Process.Start(processStartInfo).WaitForExit();
                                }
                                //Scan folder
                                else
                                {
                                    if (fullName.Contains("GameData"))
                                    {
                                        string subDirectory = fullName.Substring(fullName.IndexOf("GameData"));
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\" + subDirectory));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + fullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }
                                    else if (fullName.Contains("rFm"))
                                    {
                                        string subDirectory = fullName.Substring(fullName.IndexOf("rFm"));
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\" + subDirectory));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + fullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }
                                    else if (fullName.Contains("Locations"))
                                    {
                                        string subDirectory = fullName.Substring(fullName.IndexOf("Locations"));
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\GameData\" + subDirectory));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + fullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }
                                    else if (fullName.Contains("Shared"))
                                    {
                                        string subDirectory = fullName.Substring(fullName.IndexOf("Shared"));
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\GameData\" + subDirectory));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + fullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }
                                    else if (fullName.Contains("Sounds"))
                                    {
                                        string subDirectory = fullName.Substring(fullName.IndexOf("Sounds"));
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\GameData\" + subDirectory));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + fullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }
                                    else if (fullName.Contains("Talent"))
                                    {
                                        string subDirectory = fullName.Substring(fullName.IndexOf("Talent"));
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\GameData\" + subDirectory));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + fullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }
                                    else if (fullName.Contains("Vehicles"))
                                    {
                                        string subDirectory = fullName.Substring(fullName.IndexOf("Vehicles"));
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\GameData\" + subDirectory));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + fullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }
                                    else if (mod.type == "track")
                                    {
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\GameData\Locations\" + fullName));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + fullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }
                                    else if (mod.type == "car")
                                    {
                                        destination = InsideStartupPath(Path.GetDirectoryName(Application.StartupPath + @"\GameData\Vehicles\" + fullName));
                                        processStartInfo.Arguments = "e \"" + source + "\" -o\"" + destination + "\" \"" + fullName + "\" -y";
                                        Process.Start(processStartInfo).WaitForExit();
                                    }
                                }
                                NewXmlEntry(modKey, mod.fileName, (destination + "\\" + fileName));
                                downloadProgressBar.Invoke(new MethodInvoker(() => downloadProgressBar.Value = fileCurrent * 100 / fileCount));
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(ex.Message);
                                installed = false;
                                break;
                            }
                        }
                    }
                }
            }

            // Archives that are neither .zip nor .rar extract nothing and still count as
            // installed. The mod element written earlier also stays in the log.
            mod.isInstalled = installed;
            // The short pause lets the final bar state show before the window closes. After the
            // await the code may not be on the UI thread, hence the Invoke.
            await System.Threading.Tasks.Task.Delay(600);
            this.Invoke(new MethodInvoker(() =>
            {
                Close();
            }));
        }
        /// <summary>
        /// Reverses an install using installLog.xml. It finds the mod's key by its archive name,
        /// deletes every file logged under that key, removes now-empty folders, and drops the log
        /// elements. It then closes the form.
        /// </summary>
        private async void UninstallMod(Mod mod)
        {
            try
            {
                topLabel.Invoke(new MethodInvoker(() => topLabel.Text = "Uninstalling..."));
                speedLabel.Invoke(new MethodInvoker(() => speedLabel.Text = ""));
                timeLabel.Invoke(new MethodInvoker(() => timeLabel.Text = ""));

                XDocument xDoc = XDocument.Load(modInstallInfoFileFullPath);
                XElement modsXml = xDoc.Element("installLog").Element("modsLog");
                XElement filesXml = xDoc.Element("installLog").Element("filesLog");
                string modKey = "";
                // ToList takes a snapshot, so removing elements while looping does not disturb the
                // enumeration.
                var existingElements = modsXml.Elements().ToList();
                foreach (var element in existingElements)
                {
                    // Only the first mod element with a matching archive name is used. If none
                    // matches, modKey stays empty.
                    if (element.Value == mod.fileName)
                    {
                        modKey = element.Attribute("modKey").Value;
                        element.Remove();
                        break;
                    }
                }
                // The snapshot is taken after the mod element is removed, and this list serves
                // both the counting and the deleting pass.
                existingElements = filesXml.Elements().ToList();
                int fileCount = 0;
                foreach (var element in existingElements)
                {
                    if (element.Attribute("modKey").Value == modKey)
                    {
                        fileCount++;
                    }
                }
                int fileCurrent = 0;
                foreach (var element in existingElements)
                {
                    if (element.Attribute("modKey").Value == modKey)
                    {
                        if (File.Exists(element.Value))
                        {
                            File.Delete(element.Value);
                        }
                        // Checks the folder that held the file. If it is now empty, it is removed
                        // without recursion. Only that one level is checked, so emptied parent
                        // folders stay.
                        if (DirectoryIsEmpty(element.Value))
                        {
                            Directory.Delete(element.Value.Substring(0, element.Value.LastIndexOf("\\")));
                        }
                        element.Remove();

                        fileCurrent++;
                        // The count from the first pass keeps this in 0–100. For example, the 3rd
                        // of 12 files sets the bar to 25.
                        downloadProgressBar.Invoke(new MethodInvoker(() => downloadProgressBar.Value = fileCurrent * 100 / fileCount));
                    }
                    // The save runs on every loop pass, so removals made before a failure are
                    // already written to disk.
                    xDoc.Save(modInstallInfoFileFullPath);
                }
                mod.isInstalled = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            await System.Threading.Tasks.Task.Delay(600);
            this.Invoke(new MethodInvoker(() =>
            {
                Close();
            }));
        }
        /// <summary>
        /// Makes sure an extraction target lies inside the game folder. Both paths are made
        /// absolute and end with a separator, so "C:\Game" does not match "C:\GameOld". It returns
        /// the path as given, not the absolute form.
        /// </summary>
        private static string InsideStartupPath(string path)
        {
            string basePath = Path.GetFullPath(Application.StartupPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                // Thrown so the per-entry catch in InstallMod stops the install.
                throw new IOException("Archive entry points outside the game folder: " + path);
            }
            return path;
        }
        /// <summary>
        /// Takes a file path and cuts it at the last backslash to test that file's folder. It
        /// returns false when the folder does not exist. A path with no backslash makes LastIndexOf
        /// return -1, and Substring then throws.
        /// </summary>
        private bool DirectoryIsEmpty(string dir)
        {
            dir = dir.Substring(0, dir.LastIndexOf("\\"));
            return Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any();
        }
        /// <summary>
        /// Loads, appends to and saves the log on every call. Calling it with only an archive name
        /// adds a mod element, and calling it with a file path adds a file element. Both carry the
        /// same modKey attribute.
        /// </summary>
        private void NewXmlEntry(string modKey, string archiveName = "", string filePath = "")
        {
            XDocument xDoc = XDocument.Load(modInstallInfoFileFullPath);
            var modsXml = xDoc.Element("installLog").Element("modsLog");
            var filesXml = xDoc.Element("installLog").Element("filesLog");
            if (filePath == "")
            {
                modsXml.Add(new XElement("mod", archiveName, new XAttribute("modKey", modKey)));
            }
            else
            {
                filesXml.Add(new XElement("file", filePath, new XAttribute("modKey", modKey)));
            }
            xDoc.Save(modInstallInfoFileFullPath);
        }
    }
}
