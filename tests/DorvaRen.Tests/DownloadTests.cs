/*
 * End-to-end tests that drop a video or folder on the main window, or start the program with
 * -file=, then check the list's messages and the files written to a fresh temporary folder.
 * SiteFixture serves the sample catalogue through the HTTP proxy, so the expected subtitle names
 * come from that catalogue.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DorvaRen.Tests
{
    public class DownloadTests : IClassFixture<SiteFixture>, IDisposable
    {
        /// <summary>
        /// A random name under the temp path, so each test instance gets its own empty folder; the
        /// Single assertions rely on it holding only the dropped video.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public DownloadTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The window, dropped on as the desktop does: its DragDrop event with a FileDrop DataObject.
        /// </summary>
        private class DroppedOnForm : Form1
        {
            public DroppedOnForm() : base("")
            {
            }

            public string[] Drop(string path)
            {
                Show();
                // Calls the protected OnDragDrop directly with a FileDrop DataObject holding the
                // one path, so no real drag is needed.
                OnDragDrop(new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { path }), 0, 0, 0, DragDropEffects.Link, DragDropEffects.Link));
                ListBox list = (ListBox)Controls["listBox1"];
                Stopwatch watch = Stopwatch.StartNew();
                // Pumps the message loop until an item ends the run ("下载完成", one starting with
                // "未找到", or one containing "错误") or 30 seconds pass. The items come back either
                // way, so a timeout shows up as a failed assertion.
                while (!list.Items.Cast<string>().Any(item => item == "下载完成" || item.StartsWith("未找到") || item.Contains("错误")) && watch.Elapsed.TotalSeconds < 30)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                string[] items = list.Items.Cast<string>().ToArray();
                Close();
                return items;
            }
        }

        private string Video(string name)
        {
            string path = Path.Combine(_folder, name);
            // The video is an empty file; the assertions look only at names.
            File.WriteAllText(path, "");
            return path;
        }

        [Theory]
        [InlineData("The.Show.S01E02.720p.WEB.h264-AAA.mkv", "The.Show.S01E02.720p.HDTV.x264-AAA.srt")]
        [InlineData("The.Show.S01E02.720p.WEB.h264-CCC.mkv", "The.Show.S01E02.1080p.WEB-DL.H264-BBB.srt")]
        [InlineData("Quiet.Film.2020.1080p.BluRay-GGG.mkv", "Quiet.Film.2020.srt")]
        public void ADroppedVideoGetsTheRowOfItsGroupElseTheMostDownloaded(string video, string subtitle)
        {
            string[] items = new DroppedOnForm().Drop(Video(video));

            Assert.Equal("下载完成", items.Last());
            // Compares sorted file names, so the folder must hold exactly the video and the one
            // downloaded subtitle.
            Assert.Equal(new[] { subtitle, video }.OrderBy(name => name), Directory.GetFiles(_folder).Select(Path.GetFileName).OrderBy(name => name));
        }

        [Fact]
        public void ADroppedFolderGetsItsSubtitleInside()
        {
            string folder = Path.Combine(_folder, "Lone.Film.2019");
            Directory.CreateDirectory(folder);

            new DroppedOnForm().Drop(folder);

            Assert.True(File.Exists(Path.Combine(folder, "Lone.Film.2019.srt")));
        }

        [Fact]
        public void AVideoThatNothingMatchesGetsNothing()
        {
            string[] items = new DroppedOnForm().Drop(Video("Nothing.Here.mkv"));

            Assert.Contains("未找到字幕", items);
            Assert.Single(Directory.GetFileSystemEntries(_folder));
        }

        [Fact]
        public void ASubtitlePageWithoutADownloadLinkIsReported()
        {
            string[] items = new DroppedOnForm().Drop(Video("Gone.Film.2018.mkv"));

            Assert.Equal("未找到下载链接", items.Last());
            Assert.Single(Directory.GetFileSystemEntries(_folder));
        }

        [Fact]
        public void AnUnreachableSiteIsReported()
        {
            IWebProxy site = WebRequest.DefaultWebProxy;
            // Routes requests through a proxy on loopback port 1 so they fail to connect. The
            // previous proxy is restored in finally so that later tests still reach the fixture.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            try
            {
                Assert.Equal("网络错误", new DroppedOnForm().Drop(Video("The.Show.S01E02.720p.WEB.h264-AAA.mkv")).Last());
            }
            finally
            {
                WebRequest.DefaultWebProxy = site;
            }
        }

        [Fact]
        public void StartedWithFileItDownloadsBesideItAndEnds()
        {
            string video = Video("The.Show.S01E02.720p.WEB.h264-AAA.mkv");
            // Runs the built assembly under mono as a separate process with the same -file=
            // argument, and requires it to exit on its own within 30 s.
            Process program = Process.Start(new ProcessStartInfo("mono", $"\"{typeof(Form1).Assembly.Location}\" \"-file={video}\"") { UseShellExecute = false });

            Assert.True(program.WaitForExit(30000));
            Assert.True(File.Exists(Path.Combine(_folder, "The.Show.S01E02.720p.HDTV.x264-AAA.srt")));
        }
    }
}
