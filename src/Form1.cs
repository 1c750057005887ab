/*
 * Finds and downloads subtitles for a video file or folder by querying an online subtitle site's
 * search page and scraping its HTML. A path comes either from the constructor or from a drag-drop,
 * and StartDownload splits it into a destination folder and a search name. SetDownloadTask then
 * runs _downloadTask_DoWork on a BackgroundWorker, which tries shorter and shorter search queries,
 * picks one result, downloads it to a temp file, renames it and extracts archives. Progress text
 * travels to the list box through ReportProgress. The button adds or removes an Explorer
 * context-menu verb that starts a copied executable with the selected path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using WPFForm.Utilities.RegistryTool;
namespace DorvaRen
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// Holds the search name while searching, then the chosen result's detail-page link, which
        /// is also sent as the Referer for the file download.
        /// </summary>
        private string _currentWork = "";
        /// <summary>
        /// Destination folder for the temp and final files; StartDownload replaces this default
        /// before every task.
        /// </summary>
        private string _downloadFolder = @"D:\";
        /// <summary>
        /// Name of the temporary download file inside _downloadFolder; it is deleted at the start
        /// of each task and renamed once the real file name is known.
        /// </summary>
        private string _tmpFileName = "subTemp";
        /// <summary>
        /// Tokens matched case-insensitively inside shortened queries; the query is cut just before
        /// the first token in this array order that occurs past index 1.
        /// </summary>
        private string[] _excludeWordsArr = new string[] { "720p", "720i", "1080p", "1080i","BlueRay","720","1080","HDTV","480","480p","480i","BD" };
        /// <summary>
        /// Separators used only to split off the release group, which is the last piece; queries
        /// themselves are split on '.' and ' ' only.
        /// </summary>
        private char[] _wordsSpliter = new char[] { '.', '-','@','_',' '};
        /// <summary>
        /// Search results keyed by position: list pages give keys from 1 upward, and a single
        /// detail page gives key 0.
        /// </summary>
        Dictionary<int, SubInfo> _subInfoDict = new Dictionary<int, SubInfo>();
        /// <summary>
        /// A new worker is built for every task, so handlers never pile up on an old instance.
        /// </summary>
        private BackgroundWorker _downloadTask; 
        /// <summary>
        /// Set by the WebClient completion event and polled by the worker thread; it stays true
        /// after a run, so it must be reset before the next one.
        /// </summary>
        private bool _downloadCompleted = false;
        /// <summary>
        /// Last percentage shown, so the list box is only rewritten when the value changes.
        /// </summary>
        private int _downloadPercentage = 0;
        /// <summary>
        /// Startup path; when non-empty the form starts at once on load, and the process ends
        /// itself after the task finishes or nothing is found.
        /// </summary>
        private string _filePath = "";
        /// <summary>
        /// Install folder under the all-users application data directory, holding the copied
        /// executable and archiver used by the context-menu verb.
        /// </summary>
        private string _targetPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\DorvaRen";

        public Form1(string filePath)
        {
            _filePath = filePath;
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            if (_filePath != "")
            {
                StartDownload(_filePath);
            }

            // The button label is derived from whether the per-file context-menu command key
            // already exists, and button1_Click later relies on that label to decide between
            // adding and removing.
            if (RegistrationUtility.IsRegeditKeyExist("HKEY_CLASSES_ROOT", @"*\shell\下载字幕\command"))
            {
                button1.Text = "取消右键菜单";
            }
        }

        private void SetDownloadTask(string fileName)
        {
            _subInfoDict.Clear();
            _currentWork = fileName;
            _downloadTask = new BackgroundWorker();
            _downloadTask.WorkerReportsProgress = true;
            // The worker is created on the UI thread, so ProgressChanged runs there and may touch
            // listBox1 directly.
            _downloadTask.ProgressChanged += new ProgressChangedEventHandler(_downloadTask_ProgressChanged);
            _downloadTask.DoWork += new DoWorkEventHandler(_downloadTask_DoWork);
            _downloadTask.RunWorkerAsync();
        }

        void _downloadTask_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Every status message from the worker, including errors reported with -1, is appended
            // as a new line.
            listBox1.Items.Add(e.UserState.ToString());
        }

        void _downloadTask_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (File.Exists(_downloadFolder + "\\" + _tmpFileName))
                {
                    File.Delete(_downloadFolder + "\\" + _tmpFileName);
                }
            }
            catch (System.Exception ex)
            {
                // Any failure to remove a stale temp file ends the task before any network access.
                _downloadTask.ReportProgress(-1, "内部错误，错误代码1");
                return;
            }
            string html = string.Empty;

            _downloadTask.ReportProgress(1, "正在查找字幕...");
            // Example: "Show.S01E02.720p.HDTV.x264-GRP" gives the words Show, S01E02, 720p, HDTV,
            // x264-GRP, so maxWords stays 5.
            List<string> wordsList = _currentWork.Split(new char[] { '.', ' ' }).ToList();
            int maxWords = 5;
            if (wordsList.Count <= maxWords)
            {
                maxWords = wordsList.Count;
            }
            string page = string.Empty;

            bool findResult = false;
            int result = 0;
            // With the same name, splitting on all separators ends with "GRP", which becomes
            // releaseGroup; names with two or fewer pieces leave it empty.
            string[] splitArr = _currentWork.Split(_wordsSpliter);
            string releaseGroup = string.Empty;
            if(splitArr.Length >2)
            {
                releaseGroup = splitArr[splitArr.Length-1];
            }
            bool firstTry = true;
            try
            {
                // The first pass (i = maxWords + 1) searches the whole name; each later pass joins
                // the first i words with '.', cuts at an excluded token and also retries with
                // spaces. Example: i = 5 gives "Show.S01E02.720p.HDTV.x264-GRP", cut at "720p" to
                // "Show.S01E02.", then "Show S01E02 ".
                for (int i = maxWords + 1; i > 0; i--)
                {
                    html = string.Empty;
                    if (i < maxWords + 1)
                    {
                        for (int j = 0; j < i; j++)
                        {
                            html = html + "." + wordsList[j];
                        }
                        html = html.Substring(1);

                        for (int index = 0; index < _excludeWordsArr.Length; index++)
                        {
                            int startIndex = html.ToLower().IndexOf(_excludeWordsArr[index].ToLower());
                            if (startIndex > 1)
                            {
                                html = html.Substring(0, startIndex);
                                break;
                            }
                        }
                    }
                    else
                    {
                        html = _currentWork;
                    }
                    // A WebException from any query aborts the whole search with a network error
                    // rather than moving on to a shorter query.
                    result = FindSub(html, out page);

                    if (result > 0)
                    {
                        findResult = true;
                        break;
                    }

                    if(!firstTry)
                    {
                        html = html.Replace(".", " ");
                        result = FindSub(html, out page);
                        if (result > 0)
                        {
                            findResult = true;
                            break;
                        }
                    }

                    firstTry = false;
                }
            }
            catch (WebException)
            {
                _downloadTask.ReportProgress(-1, "网络错误");
                return;
            }

            if (!findResult)
            {
                _downloadTask.ReportProgress(-1, "未找到字幕");
                if (_filePath != string.Empty)
                {
                    _downloadTask.ReportProgress(-1, "1秒后退出");
                    Thread.Sleep(1000);
                    // When started from a path, the process is killed after a one-second pause so
                    // the final message stays visible briefly.
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                }
                return;
            }

            _downloadTask.ReportProgress(1, "已找到字幕...");
            if (result == 1)
            {
                // Keeps only the text between the first <tbody> and </tbody>, then drops the last
                // line and the first two before grouping rows.
                page = page.Substring(page.IndexOf("<tbody>") + 7);
                page = page.Substring(0, page.IndexOf("</tbody>"));
                List<string> rawLines = page.Split(new string[]{"\n"},StringSplitOptions.None).ToList();
                rawLines.RemoveAt(rawLines.Count - 1);
                rawLines.RemoveAt(0);
                rawLines.RemoveAt(0);
                string temp = string.Empty;
                try
                {
                    // Lines are concatenated and an entry is closed at each index that is a
                    // non-zero multiple of 7 or at the end; i is incremented first, so keys are i
                    // / 7 (1, 2, ...) and the line at the boundary index is not appended to any
                    // entry. Any exception here reports error code 2.
                    for (int i = 0; i <= rawLines.Count; i++)
                    {
                        if ((i % 7 == 0 && i != 0) || i >= rawLines.Count)
                        {
                            i++;
                            SubInfo info = new SubInfo(temp, 1);
                            _subInfoDict.Add(i / 7, info);
                            temp = "";
                            if (i >= rawLines.Count)
                            {
                                break;
                            }
                        }
                        temp += rawLines[i]; 
                    }
                }
                catch (System.Exception ex)
                {
                    _downloadTask.ReportProgress(-1, "内部错误，错误代码2");
                    return;
                }
            }

            if (result == 2)
            {
                // A detail-page result keeps the text after the first "persub clearfix" div up to
                // the next "clearfix\"" and stores it as the only entry.
                page = page.Substring(page.IndexOf("<div class=\"persub clearfix\">") + 29);
                page = page.Substring(0, page.IndexOf("clearfix\">"));
                SubInfo info = new SubInfo(page, 2);
                _subInfoDict.Add(0, info);
            }

            int topDownloadCount = -1;
            int topDownloadCountIndex = 0;
            int subIndex = -1;
            // The first entry, in dictionary order, whose name contains the release group bounded
            // by characters outside the CJK ideograph range and ASCII letters and digits wins
            // outright. Otherwise the entry with the highest download count is chosen, and ties
            // keep the earlier key.
            foreach (KeyValuePair<int, SubInfo> i in _subInfoDict)
            {
                Regex regex = new Regex(@"[^一-龥a-zA-Z0-9]" + Regex.Escape(releaseGroup) + "[^一-龥a-zA-Z0-9]");
                Match match = regex.Match(i.Value.Name);
                if (releaseGroup != string.Empty && match.Success)
                {
                    subIndex = i.Key;
                    break;
                }
                else if (i.Value.DownloadCount > topDownloadCount)
                {
                    topDownloadCount = i.Value.DownloadCount;
                    topDownloadCountIndex = i.Key;
                }
            }
            if (subIndex > -1)
            {
                _currentWork = _subInfoDict[subIndex].Link;
                _downloadTask.ReportProgress(1, _subInfoDict[subIndex].Name);
            }
            else
            {
                _currentWork = _subInfoDict[topDownloadCountIndex].Link;
                _downloadTask.ReportProgress(1, _subInfoDict[topDownloadCountIndex].Name);
            }
            WebClient client = new WebClient();
            try
            {
                // Reads the detail page line by line until the download-span marker; html still
                // holds the last query, so the loop starts, and it ends as null when the marker is
                // never found.
                Stream s = client.OpenRead(_currentWork);
                StreamReader sr = new StreamReader(s);
                while (html != null)
                {
                    html = sr.ReadLine();
                    if (html != null && html.IndexOf("<span class=\"dl\">下载字幕 | <small>") >= 0)
                    {
                        break;
                    }
                }
                sr.Close();
                s.Close();
            }
            catch (WebException)
            {
                _downloadTask.ReportProgress(-1, "网络错误");
                return;
            }
            finally
            {
                client.Dispose();
            }
            if (html == null)
            {
                _downloadTask.ReportProgress(-1, "未找到下载链接");
                return;
            }
            // Takes the first href value on the marker line; a value that does not start with
            // "http" is treated as relative and prefixed with the site root.
            html = html.Substring(html.IndexOf("href=\"") + 6);
            html = html.Substring(0, html.IndexOf("\""));
            string downloadLink = html;
            if (html.IndexOf("http") != 0)
            {
                downloadLink = "http://www.zimuku.net/" + html;
            }
            _downloadTask.ReportProgress(1, "正在下载字幕...");
            
            WebClient client1 = new WebClient();
            string fileName = "";
            try
            {
                try
                {
                    // The detail page is sent as Referer for the file request.
                    client1.Headers.Add(HttpRequestHeader.Referer, _currentWork);
                    Uri uri = new Uri(downloadLink);
                    _downloadTask.ReportProgress(1, "等待...");
                    client1.DownloadProgressChanged += new DownloadProgressChangedEventHandler(client1_DownloadProgressChanged);
                    client1.DownloadFileCompleted += new AsyncCompletedEventHandler(client1_DownloadFileCompleted);
                    // The asynchronous download is turned into a blocking one: the worker polls
                    // _downloadCompleted every 200 ms, while progress events are marshalled to the
                    // UI through Invoke.
                    client1.DownloadFileAsync(uri, _downloadFolder + "\\" + _tmpFileName);
                    while (!_downloadCompleted)
                    {
                        Thread.Sleep(200);
                    }
                    // The name comes from Content-Disposition when present. Example: attachment;
                    // filename="a.rar" gives a.rar, and filename=a.zip; size=1 gives a.zip.
                    // Without that header the last URL segment is used. Characters not allowed in
                    // file names are then stripped.
                    fileName = client1.ResponseHeaders["Content-Disposition"];
                    if (fileName == null)
                    {
                        fileName = downloadLink.Substring(downloadLink.LastIndexOf("/") + 1);
                    }
                    else
                    {
                        fileName = fileName.Substring(fileName.IndexOf("filename=") + 9).Trim();
                        fileName = fileName.StartsWith("\"") ? fileName.Substring(1, fileName.IndexOf("\"", 1) - 1) : fileName.Split(';')[0];
                    }
                    fileName = fileName.Replace(@"\", "").Replace(@"/", "").Replace(":", "").Replace(@"<", "").Replace(@">", "").Replace(@"|", "").Replace(@"?", "").Replace(":", "");

                    // An existing file of the same name is deleted so that File.Move, which does
                    // not overwrite, can rename the temp file.
                    if (File.Exists(_downloadFolder + "\\" + fileName))
                    {
                        File.Delete(_downloadFolder + "\\" + fileName);
                    }
                    if (!File.Exists(_downloadFolder + "\\" + fileName))
                    {
                        File.Move(_downloadFolder + "\\" + _tmpFileName, _downloadFolder + "\\" + fileName);
                    }
                }           
                catch (System.Exception ex)
                {
                    _downloadTask.ReportProgress(-1, "失败，错误代码8");
                    return;
                } 
            }
            finally
            {
                client1.Dispose();
            }

            // The check is a substring test, so any name containing ".rar" or ".zip" is extracted
            // and the archive is then deleted, whether or not extraction ran.
            if (fileName.IndexOf(".rar") >= 0 || fileName.IndexOf(".zip")>=0)
            {
                _downloadTask.ReportProgress(1, "正在解压字幕...");
                UnrarFile(fileName, _downloadFolder);
                if (File.Exists(_downloadFolder + "\\" + fileName))
                {
                    File.Delete(_downloadFolder + "\\" + fileName);
                }

            }
            _downloadTask.ReportProgress(1, "下载完成");
            if(_filePath != string.Empty)
            {
                _downloadTask.ReportProgress(-1, "1秒后退出");
                Thread.Sleep(1000);
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
        }

        void client1_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            _downloadCompleted = true;
        }

        void client1_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // The WebClient runs on the worker thread, so the update is marshalled to the UI
            // thread with Invoke, which blocks until the list box has been updated.
            this.Invoke(new SetProgressBarValue(SetProgressValue), e.ProgressPercentage);
        }
        delegate void SetProgressBarValue(int value);

        private void SetProgressValue(int value)
        {
            if (value != _downloadPercentage)
            {
                // Replaces the last line, first the "waiting" message and then the previous
                // percentage, so the progress occupies a single line.
                listBox1.Items.RemoveAt(listBox1.Items.Count - 1);
                listBox1.Items.Add(value.ToString() + "%");
                _downloadPercentage = value;
            }
        }

        /// <summary>
        /// Returns 0 when neither marker is in the page, 1 for a results table (&lt;tbody&gt;), and
        /// 2 for a single-result block; 2 takes precedence when both are present. Network failures
        /// propagate to the caller.
        /// </summary>
        private int FindSub(string url, out string html)
        {
            int result = 0;
            string s = "http://www.zimuku.net/search?ad=1&q=" + Uri.EscapeDataString(url);
            Console.WriteLine(s);
            using (WebClient client = new WebClient())
            using (Stream st = client.OpenRead(s))
            using (StreamReader sr = new StreamReader(st))
            {
                html = sr.ReadToEnd();
            }
            if (html.IndexOf("<tbody>") >= 0)
            {
                result = 1;
            }
            if (html.IndexOf("persub clearfix") >= 0)
            {
                result = 2;
            }
            return result;
        }

        /// <summary>
        /// Runs the external archiver with the x command to extract every entry of path\file into
        /// path. The copy in _targetPath is preferred; otherwise the bare name is resolved by the
        /// system search path. If the process cannot be started, the error is only written to the
        /// console.
        /// </summary>
        private void UnrarFile(string file,string path)
        {
            string unrarPath = @"winrar";
            if(File.Exists(_targetPath + @"\WinRAR.exe"))
            {
                unrarPath = _targetPath+ @"\WinRAR.exe";
            }
            string unrarArgs = @"x """ + path + @"\" + file + @""" *.* """ + path + @"""";
            Process cmd = new Process();
            cmd.StartInfo.FileName = unrarPath;
            cmd.StartInfo.Arguments = unrarArgs;
            cmd.StartInfo.UseShellExecute = false;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.StartInfo.CreateNoWindow = true;
            try
            {
                cmd.Start();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Console.WriteLine(ex.Message);
                return;
            }
            // Standard output is read to the end before WaitForExit, so a full output pipe cannot
            // block the child process.
            string strOuput = cmd.StandardOutput.ReadToEnd();
            cmd.WaitForExit();
            cmd.Close();
            Console.WriteLine(strOuput);
        }

        /// <summary>
        /// Example: "C:\Videos\Show.S01E02.mkv" gives the folder "C:\Videos" and the name
        /// "Show.S01E02". For a directory, the directory itself is the destination and its last
        /// segment is the name. A path without a separator makes Substring throw, which shows the
        /// message box.
        /// </summary>
        private void StartDownload(string path)
        {
            string download_Folder;
            string lastPart;
            string fileName = "";
            try
            {
                lastPart = path.Substring(path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                if (Directory.Exists(path))
                {
                    download_Folder = path;
                    fileName = lastPart;
                }
                else
                {
                    download_Folder = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar));
                    if (lastPart.LastIndexOf(".") == -1)
                    {
                        fileName = lastPart;
                    }
                    else
                    {
                        fileName = lastPart.Substring(0, lastPart.LastIndexOf("."));
                    }
                }
            }
            catch
            {
                MessageBox.Show("文件名不正确");
                return;
            }
            _downloadFolder = download_Folder;
            SetDownloadTask(fileName);
        }

        private void Form1_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only file drops are accepted, so Form1_DragDrop can assume FileDrop data.
                e.Effect = DragDropEffects.Link;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }
        private void Form1_DragDrop(object sender, DragEventArgs e)
        {
            // Only one task runs at a time, because the worker shares all the form fields.
            if (_downloadTask != null && _downloadTask.IsBusy)
            {
                MessageBox.Show("当前任务正在进行");
                return;
            }

            Array files = (Array)e.Data.GetData(DataFormats.FileDrop);
            // Only the first dropped item is used.
            string path = files.GetValue(0).ToString();

            // The reset is needed because _downloadCompleted stays true after a previous run, and
            // the wait loop would otherwise pass at once.
            _downloadPercentage = 0;
            _downloadCompleted = false;
            StartDownload(path);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Button btn = (Button)sender;
            string newPath = _targetPath + @"\DorvaRen.exe";
            string newWinRarPath = _targetPath + @"\WinRAR.exe";
            // The mode is taken from the button label set in Form1_Load or by the previous click.
            // Removal deletes both verbs and the copied files, and ignores file errors.
            if (btn.Text.IndexOf("取消") >= 0)
            {
                RegistrationUtility.DeleteRegistryKey("HKEY_CLASSES_ROOT", @"*\shell\下载字幕", "");
                RegistrationUtility.DeleteRegistryKey("HKEY_LOCAL_MACHINE", @"SOFTWARE\Classes\Directory\shell\下载字幕", "");

                try
                {
                    if (File.Exists(newPath))
                    {
                        File.Delete(newPath);
                    }
                    if (File.Exists(newWinRarPath))
                    {
                        File.Delete(newWinRarPath);
                    }
                }
                catch
                {

                }
                btn.Text = "添加到右键菜单";
                DoRefreshDisk();
                return;
            }
            if (!Directory.Exists(_targetPath))
            {
                Directory.CreateDirectory(_targetPath);
            }
            string path = typeof(Form1).Assembly.Location;
            // When running under the Visual Studio hosting process, the path is mapped back to the
            // real executable.
            if (path.IndexOf(".vshost.") > 0)
            {
                path = path.Replace("vshost.", "");
            }
            try
            {
                if (File.Exists(newPath))
                {
                    File.Delete(newPath);
                }
                // Copy failures, such as a locked installed copy, abort before any registry
                // change.
                File.Copy(path, newPath, true);
            }
            catch
            {
                MessageBox.Show("程序已经打开，请关闭程序后再试");
                return;
            }

            // The archiver is looked up relative to the current working directory and copied only
            // once.
            if(File.Exists("WinRAR.exe") && !File.Exists(newWinRarPath))
            {
                File.Copy("WinRAR.exe", newWinRarPath);
            }

            // Registers the same command for all files and for directories, passing the selected
            // item as -file="%1" to the installed copy.
            RegistrationUtility.SetRegistryKey("HKEY_CLASSES_ROOT", @"*\shell\下载字幕\command", "", RegistryValueKind.String, newPath + @" -file=""%1""");
            RegistrationUtility.SetRegistryKey("HKEY_LOCAL_MACHINE", @"SOFTWARE\Classes\Directory\shell\下载字幕\command", "", RegistryValueKind.String, newPath + @" -file=""%1""");

            btn.Text = "取消右键菜单";

            DoRefreshDisk();
        }

        /// <summary>
        /// Starts a hidden command shell, writes an assoc command that sets .lnk to lnkfile, then
        /// exit, and closes the process handle without waiting for the shell to finish.
        /// </summary>
        private void DoRefreshDisk()
        {
            Process cmd = new Process();
            cmd.StartInfo.FileName = "cmd.exe";
            cmd.StartInfo.UseShellExecute = false;
            cmd.StartInfo.RedirectStandardInput = true;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.StartInfo.CreateNoWindow = true;
            cmd.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            cmd.Start();
            cmd.StandardInput.WriteLine("assoc.lnk=lnkfile");
            cmd.StandardInput.WriteLine("exit");
            cmd.Close();
        }
    }

}
