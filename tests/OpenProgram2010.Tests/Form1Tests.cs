/*
 * Runs Form1 end to end for one downloaded file and checks what reaches the server folder and the
 * temp copy. The constructor puts the file in a fresh temp folder, writes the editor script,
 * starts the Python server script and stores the URL it prints as IntegrationURL in the current
 * user's registry; Dispose removes all of that again. Run drives the program on its own STA thread
 * and lets each test click through SaveForm and Form1 from a timer. The tests follow the program
 * through Form1's static checkFile and UploadStatus.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace OpenProgram2010.Tests
{
    // Form1 as Program.Main runs it, against the Lornerix server stand-in in stubs/ on a free port,
    // with OPENWITH set to an "editor" that saves the opened file with a line added, leaving it empty for 2 s first.
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and file
        /// name.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "lornerix-" + Guid.NewGuid().ToString("N"));
        readonly string name = "brev-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt";
        readonly Process server;
        readonly RegistryKey settings;

        public Form1Tests()
        {
            // Walks up from the test binaries until a folder holding stubs is found, so one must
            // exist in some parent folder.
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), "Hej!\n");
            string editor = Path.Combine(folder, "editor.sh");
            // $(cat) drops the trailing newline, so "Hej!\n" comes back as "Hej!\nredigerad\n".
            File.WriteAllText(editor, "#!/bin/sh\nc=$(cat \"$1\"); : > \"$1\"; sleep 2; printf '%s\\nredigerad\\n' \"$c\" > \"$1\"\n");
            Process.Start("chmod", "+x " + editor).WaitForExit();
            Environment.SetEnvironmentVariable("OPENWITH", editor);

            // Port 0 makes the system pick a free port; the listener is stopped right away so the
            // server can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(stubs, "stubs", "lornerix_server.py") + "\" \"" + folder + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            settings = Registry.CurrentUser.CreateSubKey(@"Software\OpenProgram2010");
            // ReadLine blocks until the script writes its first line, which becomes the base URL.
            settings.SetValue("IntegrationURL", server.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            settings.DeleteValue("IntegrationURL");
            settings.Close();
            if (!server.HasExited) server.Kill();
            Directory.Delete(folder, true);
            // Downloads land in the temp folder under the name or with a suffix such as _2, so
            // every file starting with the name's stem is removed.
            foreach (string f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileNameWithoutExtension(name) + "*")) File.Delete(f);
        }

        // Runs Form1 for the link mfpopen://1/<key>/1 and hands each open form to step every 100 ms, until the program ends.
        static void Run(string key, Action<Form> step)
        {
            // An exception on the worker thread would not fail the test by itself, so it is caught
            // and asserted after Join.
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    // A Windows Forms timer ticks on the thread that created it, inside
                    // Application.Run's message loop, so step runs on the UI thread and may touch
                    // controls.
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                    // The array copy lets step close forms while the list is being walked.
                    timer.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) step(f); };
                    timer.Start();
                    Application.Run(new Form1(new[] { "1", key, "1" }));
                    timer.Dispose();
                }
                catch (Exception ex) { error = ex; }
            });
            // As a background thread, a program that never ends does not keep the test process
            // alive after Join gives up.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(60000), "the program did not end");
            Assert.Null(error);
        }

        static void Click(Form f, string button)
        {
            ((Button)f.Controls[button]).PerformClick();
        }

        [Fact]
        public void DownloadsOpensAndSavesBack()
        {
            // SaveForm is answered only once; later ticks wait until Form1 reports an upload
            // status other than 0 and then end the program.
            bool answered = false;
            Run(name, f =>
            {
                if (f is SaveForm && !answered)
                {
                    f.Controls["textBox1"].Text = "Ny rad";
                    Click(f, "button1");
                    answered = true;
                }
                else if (answered && Form1.UploadStatus != 0) Application.Exit();
            });
            Assert.Equal(Path.Combine(Path.GetTempPath(), name), Form1.checkFile);
            Assert.Equal("Hej!\nredigerad\n", File.ReadAllText(Path.Combine(folder, name)));
            // Saving as a new version (SaveType left at 1) must keep the old contents beside the
            // file as .v1 and log the version number with the comment.
            Assert.Equal("Hej!\n", File.ReadAllText(Path.Combine(folder, name + ".v1")));
            Assert.Equal("1\tNy rad\n", File.ReadAllText(Path.Combine(folder, name + ".log")));

            // a second download of the same name lands beside the first; after Avbryt a later save is asked
            // for again, and Spara aldrig ends it with nothing uploaded
            int asked = 0;
            Run(name, f =>
            {
                // The first SaveForm gets button2 and asked becomes 1. The next Form1 tick appends
                // to the temp copy and sets asked to 2, so a new change exists. The second
                // SaveForm gets button3, which leaves asked at 3.
                if (f is SaveForm && f.Visible) Click(f, ++asked == 1 ? "button2" : "button3");
                else if (f is Form1 && asked == 1) { File.AppendAllText(Form1.checkFile, "igen\n"); asked++; }
            });
            Assert.Equal(3, asked);
            // The first download still sits in the temp folder, so the second one gets _2 before
            // the extension.
            Assert.Equal(Path.Combine(Path.GetTempPath(), name.Replace(".txt", "_2.txt")), Form1.checkFile);
            // The fresh copy held "Hej!\nredigerad\n"; the editor added another redigerad line and
            // the test added igen.
            Assert.Equal("Hej!\nredigerad\nredigerad\nigen\n", File.ReadAllText(Form1.checkFile));
            Assert.Equal("Hej!\nredigerad\n", File.ReadAllText(Path.Combine(folder, name)));
            Assert.Equal("1\tNy rad\n", File.ReadAllText(Path.Combine(folder, name + ".log")));
        }

        [Fact]
        public void LornerixErrorsShowTheirMessageAndEnd()
        {
            Assert.Equal("Ett fel uppstod i kontakten med Lornerix, var vänlig försök igen", Message("finns-inte.txt"));
            // the download gets an error status
            string to = Path.Combine(folder, "hämtad.txt");
            // DownloadFile is private, so it is called through reflection with a key the server
            // does not know, and it must return false.
            Assert.False((bool)typeof(Form1).GetMethod("DownloadFile", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { settings.GetValue("IntegrationURL") + "IVOpen_getFile.aspx?FileKey=okänd", to }));
            // Opening with FileShare.None fails while anything still holds the target open, so
            // this checks that DownloadFile released the file.
            File.Open(to, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            // the server is gone when SaveForm is answered
            Assert.Equal("Ett fel uppstod i kontakten med Lornerix när filen " + name + " skulle sparas. Filen kommer inte sparas till Lornerix!", Message(name));
        }

        // Runs the link, killing the server when SaveForm shows and answering Spara; returns the message that ends it.
        string Message(string key)
        {
            string message = null;
            Run(key, f =>
            {
                // The server is killed and awaited before button1 so that the upload after the
                // answer fails; for a key that already fails at download, no SaveForm shows.
                if (f is SaveForm && f.Visible)
                {
                    server.Kill();
                    server.WaitForExit();
                    Click(f, "button1");
                }
                // A message box appears as a form of type MessageBoxForm, and its text is read
                // from the non-public msgbox_text field; closing it lets the program end.
                if (f.GetType().Name != "MessageBoxForm") return;
                message = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                f.Close();
            });
            return message;
        }

        [Fact]
        public void AvbrytOnTheProgressWindowEnds()
        {
            // Clicks Form1's button1 as soon as Form1 is visible; the test passes if the program
            // ends within Run's 60 s without an exception.
            Run(name, f => { if (f is Form1 && f.Visible) Click(f, "button1"); });
        }
    }
}
