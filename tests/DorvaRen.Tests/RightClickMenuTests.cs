/*
 * Checks that the main window's button installs and removes the right-click command for files and
 * folders, and that its caption follows the result. The test writes to the real HKEY_CLASSES_ROOT,
 * HKEY_LOCAL_MACHINE and common application data folder. It records what was missing beforehand
 * and removes only that in finally.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DorvaRen.Tests
{
    public class RightClickMenuTests
    {
        private const string FileKey = @"*\shell\下载字幕";
        private const string FolderKey = @"SOFTWARE\Classes\Directory\shell\下载字幕";

        private static Button ShowButton(Form1 form)
        {
            form.Show();
            return (Button)form.Controls["button1"];
        }

        private static object Command(RegistryKey root, string key)
        {
            using (RegistryKey command = root.OpenSubKey(key + @"\command"))
            {
                return command?.GetValue("");
            }
        }

        /// <summary>
        /// The outermost key on the way to key that isn't there yet: what the test removes at its end.
        /// </summary>
        private static string FirstMissing(RegistryKey root, string key)
        {
            // For example, with FolderKey where only "SOFTWARE", "SOFTWARE\Classes" and
            // "SOFTWARE\Classes\Directory" exist, length stops at 4 and the result is
            // "SOFTWARE\Classes\Directory\shell".
            string[] parts = key.Split('\\');
            int length = 1;
            while (length < parts.Length && root.OpenSubKey(string.Join(@"\", parts, 0, length)) != null)
            {
                length++;
            }
            return string.Join(@"\", parts, 0, length);
        }

        [Fact]
        public void TheButtonAddsTheEntryAndRemovesItAgain()
        {
            string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string folder = Path.Combine(commonData, "DorvaRen");
            string copy = Path.Combine(folder, "DorvaRen.exe");
            bool folderExisted = Directory.Exists(folder);
            // Taken before the click, since afterwards every level exists.
            string fileTop = FirstMissing(Registry.ClassesRoot, FileKey);
            string folderTop = FirstMissing(Registry.LocalMachine, FolderKey);
            Form1 form = new Form1("");
            Button button = ShowButton(form);
            Assert.Equal("添加到右键菜单", button.Text);
            try
            {
                button.PerformClick();

                // The copied exe under common application data followed by -file="%1", the
                // argument form that Program.Main parses.
                string expected = commonData + @"\DorvaRen\DorvaRen.exe -file=""%1""";
                Assert.Equal(expected, Command(Registry.ClassesRoot, FileKey));
                Assert.Equal(expected, Command(Registry.LocalMachine, FolderKey));
                Assert.Equal(File.ReadAllBytes(typeof(Form1).Assembly.Location), File.ReadAllBytes(copy));
                Assert.Equal("取消右键菜单", button.Text);
                // A second window opened now must also show the removal caption, so the caption
                // cannot depend on the first window's clicks alone.
                using (Form1 second = new Form1(""))
                {
                    Assert.Equal("取消右键菜单", ShowButton(second).Text);
                }

                button.PerformClick();

                Assert.Null(Registry.ClassesRoot.OpenSubKey(FileKey));
                Assert.Null(Registry.LocalMachine.OpenSubKey(FolderKey));
                Assert.False(File.Exists(copy));
                Assert.Equal("添加到右键菜单", button.Text);
            }
            finally
            {
                form.Close();
                // Deletes only the levels that were missing before the test; passing false ignores
                // keys the second click already removed.
                Registry.ClassesRoot.DeleteSubKeyTree(fileTop, false);
                Registry.LocalMachine.DeleteSubKeyTree(folderTop, false);
                if (!folderExisted && Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
