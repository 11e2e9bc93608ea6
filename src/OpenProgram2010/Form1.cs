/*
 * Downloads a server-held file into the temp folder, lets the user open it with a program chosen
 * in the Windows "Open With" dialog, then watches the file and uploads each saved version back.
 * Three WinForms timers drive it: timer1 fires one-shot stage steps (start the download, or ask
 * and upload), timer2 polls according to CheckStage (download progress, file change, upload
 * progress), and timer3 exits after 30 idle minutes. Transfers run on worker threads that talk to
 * the UI thread only through static fields: URLs, byte counters and status codes that timer2
 * reads. The order is download, then open, then poll for changes, then check the lock, then ask,
 * then upload, then poll again.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace OpenProgram2010
{
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// Static so the worker threads started by StartDownload and StartUpload can read the URL
		/// built on the UI thread.
		/// </summary>
		public static string DownloadURL = "";
		public static string UploadURL = "";
		/// <summary>
		/// Running byte counts written by the transfer threads and read by timer2_Tick to set the
		/// progress bar.
		/// </summary>
		public static double totDownloaded = 0;
		public static double totUploaded = 0;
		/// <summary>
		/// FileSize is the size the server reported for the download; FileSizeSave is the edited
		/// file's size captured by checkLock, sent as the upload's "si" value and used for upload
		/// progress.
		/// </summary>
		public static double FileSize = 0;
		public static double FileSizeSave = 0;
		private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button button1;

		/// <summary>
		/// Set by DownloadFileThread: 1 when the byte count matches FileSize, 2 otherwise; timer2
		/// calls downloadFinished once it is non-zero.
		/// </summary>
		public static int DownloadStatus = 0; // 0 = still doing
		public static int UploadStatus = 0; // 0 = still doing
		public static string sFilename = "";
		/// <summary>
		/// Local temp path of the downloaded file; every later step (open, change polling, lock
		/// test, upload) works on this path.
		/// </summary>
		public static string checkFile = "";
		public static string RandomKey = "";
		public static string Server = "";
		public static string IntegrationURL = "";

		/// <summary>
		/// Flag values passed to SHOpenWithDialog; only OAIF_EXEC is used, so the chosen program
		/// opens the file right away.
		/// </summary>
		[Flags]
		enum tagOPEN_AS_INFO_FLAGS
		{
			OAIF_ALLOW_REGISTRATION = 0x00000001,
			OAIF_REGISTER_EXT = 0x00000002,
			OAIF_EXEC = 0x00000004,
			OAIF_FORCE_REGISTRATION = 0x00000008,
			OAIF_HIDE_REGISTRATION = 0x00000020,
			OAIF_URL_PROTOCOL = 0x00000040,
			OAIF_FILE_IS_URI = 0x00000080,
		};

		/// <summary>
		/// Field order and marshalling match the shell's OPENASINFO: wide-string file path,
		/// wide-string class, 32-bit flags.
		/// </summary>
		private struct tagOPENASINFO
		{
			[MarshalAs(UnmanagedType.LPWStr)]public string cszFile;
			[MarshalAs(UnmanagedType.LPWStr)] public string cszClass;
			[MarshalAs(UnmanagedType.I4)] public tagOPEN_AS_INFO_FLAGS oaifInFlags;
		}

		/// <summary>
		/// Selects what timer1_Tick does: 1 starts the download, 2 asks the user and uploads.
		/// </summary>
		private int Stage = 1;
		public static int ServerID = 0;
		private Process newProgram;
		private string[] args;
		public static int SaveType = 1;

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		static extern int SHOpenWithDialog(
			IntPtr hWndParent,
			ref tagOPENASINFO oOAI);

		private System.IO.FileSystemWatcher m_Watcher;

		/// <summary>
		/// Baseline size and write time; checkUpdated reports a change when either differs. It is
		/// reset after a download, a declined save and a successful upload.
		/// </summary>
		public static long lastFilesize = 0;
		public DateTime lastWriteTime;

		private System.Windows.Forms.Timer timer1;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer timer2;
		/// <summary>
		/// Mode for timer2_Tick: 1 tracks download progress, 2 polls the file for changes, 3 tracks
		/// upload progress.
		/// </summary>
		private int CheckStage = 1;
        /// <summary>
        /// True while a detected change is being checked or offered for upload; it stops OnChanged
        /// from restarting the check and keeps OnExited and timer3 from exiting.
        /// </summary>
        private bool WaitingFile = false;
		private string VersionComment = "";
        private bool DontAskAgain = false;

		private System.Windows.Forms.Timer timer3;

        /// <summary>
        /// Time of the last transfer or file check; timer3 measures idle time from it.
        /// </summary>
        private DateTime LastAction;

		public Form1(string[] args)
		{
			InitializeComponent();
			this.args = args;
            // downloadFinished and uploadFinished set Visible to false again once each transfer is
            // done.
            this.Visible = false;
            LastAction = DateTime.Now;
		}
	
		private void button1_Click(object sender, System.EventArgs e)
		{
            // Stops the polling timer so no tick runs while the application shuts down.
            timer2.Enabled = false;
            Application.Exit();
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
            SaveType = 1;
            // Defers StartDownload to the first timer1 tick, 50 ms later, so it runs from the
            // message loop after Load has returned.
            timer1.Interval = 50;
            timer1.Enabled = true;
            timer1.Start();
        }

		/// <summary>
		/// Streams the response to toFilename in 80 KB chunks and adds each chunk to totDownloaded
		/// for progress. It returns false if an existing file cannot be deleted or the request or
		/// read throws. DownloadFileThread ignores that result and compares totDownloaded with
		/// FileSize instead.
		/// </summary>
		private static bool DownloadFile(string sURL, string toFilename)
		{
			HttpWebRequest oWebRequest = null;
			HttpWebResponse oWebResponse = null;
			Stream oWebStream = null;
			FileStream oLocalStream = null;

			byte[] oBuffer = new byte[1024*80];

			if (File.Exists(toFilename)==true)
			{
				try
				{
					File.Delete(toFilename);
				}
				catch (Exception e)
				{
					return false;
				}
			}

			// FileShare.ReadWrite lets other handles open the file while it is being written.
			oLocalStream = new FileStream(toFilename ,FileMode.Create,FileAccess.ReadWrite,FileShare.ReadWrite);

			oWebRequest = (HttpWebRequest)WebRequest.Create(sURL);

			oWebRequest.MaximumAutomaticRedirections = 1;
			// This property is in kilobytes, so response headers are capped at 4 KB.
			oWebRequest.MaximumResponseHeadersLength = 4;
			oWebRequest.Credentials = CredentialCache.DefaultCredentials;
			// 600000 ms gives the connection and each read up to 10 minutes.
			oWebRequest.Timeout = 600000;
			oWebRequest.ReadWriteTimeout = 600000;

			try
			{
				oWebResponse = (HttpWebResponse)oWebRequest.GetResponse();
				oWebStream = oWebResponse.GetResponseStream();

				int iSize;

				iSize = oWebStream.Read(oBuffer, 0, oBuffer.Length);
				// Read returns 0 only at end of stream, which ends the loop.
				while (iSize > 0) 
				{
					if (iSize > 0) 
						oLocalStream.Write(oBuffer, 0, iSize);
					totDownloaded += iSize;
					iSize = oWebStream.Read(oBuffer, 0, oBuffer.Length);
				}
			}
			catch (Exception e)
			{
				// Any partial data stays on disk; totDownloaded falls short of FileSize, so
				// DownloadFileThread reports status 2.
				if (oWebResponse != null) oWebResponse.Close();
				oLocalStream.Close();
				return false;
			}

			oWebStream.Close();
			oWebResponse.Close();
			oLocalStream.Close();

			return true;
		}

		private void OnExited(object sender, System.EventArgs e)
		{
            // A pending change check keeps the application alive until it is handled.
            if (WaitingFile) return;
			Application.Exit();
		}

        /// <summary>
        /// Records the changed path and switches timer2 to change polling every second. WaitingFile
        /// makes repeated events ignored until the change has been handled.
        /// </summary>
        private void OnChanged(object source, FileSystemEventArgs e)
        {
            if (WaitingFile) return;
            checkFile = e.FullPath;
            WaitingFile = true;
            CheckStage = 2;
            timer2.Interval = 1000;
            timer2.Enabled = true;
        }

        /// <summary>
        /// Runs from timer2 after checkUpdated sees a change. It tests whether another process
        /// still holds checkFile by opening it exclusively. If locked, it retries every 10 s; if
        /// free and non-empty, it stores the size and arms timer1 in stage 2 after 500 ms to ask
        /// and upload. If the file is empty, polling resumes; if the file is gone, the application
        /// exits.
        /// </summary>
        private void checkLock()
        {
			FileStream stream = null;
			timer2.Enabled = false;
			LastAction = DateTime.Now;
            if (File.Exists(checkFile))
            {
                FileInfo f = new FileInfo(checkFile);
                if (f.Length > 0)
                {
                    bool locked = false;
                    try
                    {
                        // FileShare.None fails with a sharing or lock violation while any other
                        // handle, such as the editor's, is open.
                        stream = new FileStream(checkFile, FileMode.Open, FileAccess.Read, FileShare.None);
                    }
                    catch (IOException ex)
                    {
                        if (!IsFileLocked(ex))
                        {
                            // IO errors other than sharing or lock violations propagate out of the
                            // timer tick.
                            throw;
                        }
                        locked = true;
                    }
                    finally
                    {
                        if (stream != null)
                        {
                            try
                            {
                                stream.Close();
                            }
                            catch (Exception ex) { }
                        }
                    }

                    if (locked == true)
                    {
						CheckStage = 2;
						WaitingFile = true;
						// While locked, the check repeats every 10 s; CheckStage 2 routes the next
						// tick back through checkUpdated.
						timer2.Interval = 10000;
						timer2.Enabled = true;
                    }
                    else
                    {
                        // The size captured here becomes the "si" value in the upload URL and the
                        // denominator for upload progress.
                        FileSizeSave = f.Length;
                        Stage = 2;
                        timer1.Interval = 500;
                        timer1.Enabled = true;
                    }
                }
                else
                {
                    // An empty file resumes polling at the current interval without touching the
                    // baseline.
                    timer2.Enabled = true;
                }
            }
            else
            {
                // The file has been removed, so there is nothing left to watch: every timer stops
                // and the application exits.
                WaitingFile = false;
                timer1.Enabled = false;
                timer2.Enabled = false;
                timer3.Enabled = false;
				Application.Exit();
            }
        }

        private static bool IsFileLocked(IOException exception)
        {
            // The low 16 bits of the HRESULT hold the Win32 error: 32 is a sharing violation and
            // 33 a lock violation.
            int errorCode = Marshal.GetHRForException(exception) & ((1 << 16) - 1);
            return errorCode == 32 || errorCode == 33;
        }

        private void timer1_Tick(object sender, System.EventArgs e)
		{
			// One-shot: each tick disables timer1; StartDownload runs once, and checkLock re-arms
			// the timer for each upload.
			timer1.Enabled = false;
			if (Stage == 1)
				StartDownload();
			if (Stage == 2 && AskUpload() == 1)
				StartUpload();
		}

        /// <summary>
        /// Returns 1 to upload and 0 to skip. Once the user has ticked "don't ask again", it
        /// returns 1 without a dialog and reuses the last SaveType and comment. On cancel, the
        /// current size and time become the new baseline, so only a later save triggers another
        /// prompt; NeverSave exits instead. An empty file returns 0 and resumes polling.
        /// </summary>
        private int AskUpload()
        {
			SaveForm f;
			FileInfo fi = new FileInfo(checkFile);
			if (fi.Length > 0)
			{
                if (DontAskAgain == false)
                {
                    f = new SaveForm();
                    f.showFilename = sFilename;
                    f.sFilename = checkFile;
                    f.filesize = fi.Length;
                    f.SaveType = SaveType;
                    f.ShowDialog(this);
                    if (f.DontAskAgain == true) DontAskAgain = true;
                    if (f.Avbryt == true)
                    {
                        if (f.NeverSave == true) Application.Exit();
                        lastFilesize = fi.Length;
                        lastWriteTime = fi.LastWriteTime;
                        timer2.Enabled = true;
                        return 0;
                    }
                    // The dialog's choice is kept and reused for later uploads when the question
                    // is no longer asked.
                    SaveType = f.SaveType;
					VersionComment = f.VersionComment;
				}
				return 1;
			}
			else
			{
				timer2.Enabled = true;
				return 0;
			}
        }

        private void StartUpload()
        {
			LastAction = DateTime.Now;
			string s;
			// Size text example: 1536 bytes gives 1.5, which Math.Round (round-half-to-even) turns
			// into "2 kB"; 5500000 bytes gives 5.245…, shown as "5.2 MB".
			s = FileSizeSave.ToString() +  " bytes";
			if (FileSizeSave >= 1024 && FileSizeSave < (1024 * 1024)) s = Math.Round(FileSizeSave / 1024).ToString() + " kB";
			if (FileSizeSave >= (1024 * 1024)) s = Math.Round(FileSizeSave / 1024 / 1024, 1).ToString() + " MB";
			label1.Text = "Sparar " + sFilename + " (" + s + ")";
			progressBar1.Minimum = 0;
			progressBar1.Maximum = 100;
			progressBar1.Value = 0;
			progressBar1.Visible = true;
            this.Visible = true;
            
			totUploaded = 0;
			// With CheckStage 3, timer2 shows upload progress and calls uploadFinished when
			// UploadStatus becomes non-zero.
			CheckStage = 3;
			UploadStatus = 0;
			timer2.Interval = 250;
			timer2.Enabled = true;
			timer2.Start();
            // A Server value from the file-info reply is a getFile page URL, so the post page is
            // found by swapping the page name; otherwise it is built from IntegrationURL.
            if (Server.Length > 0)
            {
               // The version comment is UTF-8 encoded, then URL-encoded, so non-ASCII text
               // survives in the query string.
               UploadURL = Server.Replace("IVOpen_getFile.aspx", "IVOpen_postFile.aspx") + "?savetype=" + SaveType.ToString() + "&si=" + FileSizeSave.ToString() + "&id=" + RandomKey + "&com=" + HttpUtility.UrlEncode(Encoding.UTF8.GetBytes(VersionComment));
            }
            else
            {
                UploadURL = IntegrationURL + "IVOpen_postFile.aspx?savetype=" + SaveType.ToString() + "&si=" + FileSizeSave.ToString() + "&id=" + RandomKey + "&com=" + HttpUtility.UrlEncode(Encoding.UTF8.GetBytes(VersionComment));
            }
			// The upload runs off the UI thread; the only result channel is UploadStatus, polled
			// by timer2.
			Thread o = new Thread(new ThreadStart(UploadFileThread));
			o.Start();
        }

		/// <summary>
		/// Uses args[0] as the server number and args[1] as the file key. It posts the key to the
		/// file-info page and expects "OK" followed by tab-separated fields: server id, random key,
		/// file name, size, an integer and an optional server URL. A missing or zero size shows an
		/// error and exits. Otherwise it picks a free temp file name, builds DownloadURL and starts
		/// the download thread while timer2 tracks progress.
		/// </summary>
		private void StartDownload()
		{
			ServerID = 0;
			RandomKey = "";
            sFilename = "";
            Server = "";
			FileSize = 0;
			// TryParse leaves ServerID at 0 when args[0] is not a number.
			int.TryParse(args[0], out ServerID);
			// A value under HKCU overrides the default integration address, which is otherwise
			// built from ServerID.
			IntegrationURL = GetRegistrySetting("Software\\OpenProgram2010", "IntegrationURL");
			if (IntegrationURL.Length < 1) IntegrationURL = "https://i" + ServerID.ToString() + ".mediaarchive.example/integration/";
            string s = GetStrFromWeb(IntegrationURL + "IVOpen_getFileinfo.asp", "nr=1&key=" + HttpUtility.UrlEncode(args[1]));
            // Any reply that does not start with "OK", including the empty string GetStrFromWeb
            // returns on failure, leaves FileSize at 0 and leads to the error box below.
            if (s.Length > 2 && s.Substring(0, 2) == "OK")
            {
                string[] v;
                v = s.Substring(2).Split('\t');
                // Fewer than five fields also leave FileSize at 0.
                if (v.Length >= 5)
                {
                    //v[0] = ServerID
                    RandomKey = v[1];
                    sFilename = v[2];
                    // double.Parse and int.Parse throw on a malformed size or number.
                    FileSize = double.Parse(v[3]);
                    int Sname;
                    Sname = int.Parse(v[4]);
                    if (v.Length >= 6) Server = v[5];
                }
            }
			if (FileSize > 0)
			{
				string sExt;
				int i = sFilename.LastIndexOf(".");
				if (i > 0) 
				{
					sExt = sFilename.Substring(i);
				}
				else
				{
					sExt = "";
				}

				s = FileSize.ToString() +  " bytes";
				if (FileSize >= 1024 && FileSize < (1024 * 1024)) s = Math.Round(FileSize / 1024).ToString() + " kB";
				if (FileSize >= (1024 * 1024)) s = Math.Round(FileSize / 1024 / 1024, 1).ToString() + " MB";

				// Reset before polling starts so timer2 sees fresh progress and status for this
				// transfer.
				label1.Text = "Hämtar " + sFilename + " (" + s + ")";
				progressBar1.Minimum = 0;
				progressBar1.Maximum = 100;
				progressBar1.Value = 0;
				progressBar1.Visible = true;

				totDownloaded = 0;
				CheckStage = 1;
				DownloadStatus = 0;

				timer2.Interval = 250;
				timer2.Enabled = true;
				timer2.Start();
			}
			else
			{
				//File not found in Lornerix
	            MessageBox.Show("Ett fel uppstod i kontakten med Lornerix, var vänlig försök igen", "FEL!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				Application.Exit();
				return;
			}

			// Create unique output file
			checkFile = System.IO.Path.GetTempPath() + sFilename;

			bool ok;
			ok = true;
			// Collision example: if report.docx already exists in temp, the loop below tries
			// report_2.docx, report_3.docx and so on until a name is free.
			if ( File.Exists(checkFile) ) ok = false;

			int ii = 1;

			int pos = checkFile.LastIndexOf(".");
			string name, ext;
			if (pos > 0) 
			{
				name = checkFile.Substring(0, pos);
				ext = checkFile.Substring(pos);
			}
			else
			{
				name = checkFile;
				ext = "";
			}

			while (ok == false)
			{
				ii++;
				checkFile = name + "_" + ii.ToString() + ext;
				ok = true;
				if (File.Exists(checkFile)) ok = false;
			}

			if ("C:\\Program Files (x86)\\Paint Shop Pro\\Psp.exe".Length < 1) 
			{
				MessageBox.Show("Du har inte det begärda programmet installerat på din dator", "CalviTec", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				Application.Exit();
			}

            if (Server.Length > 0)
            {
                // With a Server URL the query is appended directly; otherwise the getFile page
                // under IntegrationURL is used. Both carry the key, args[1] and the expected size.
                DownloadURL = Server + "?FileKey=" + RandomKey + "&id=" + args[1] + "&fs=" + FileSize.ToString();
            }
            else
            {
                DownloadURL = IntegrationURL + "IVOpen_getFile.aspx?FileKey=" + RandomKey + "&id=" + args[1] + "&fs=" + FileSize.ToString();
            }
			Thread o = new Thread(new ThreadStart(DownloadFileThread));
			o.Start();
		}

        /// <summary>
        /// Runs on the UI thread when timer2 sees DownloadStatus non-zero. It rejects a failed
        /// status or an on-disk length that differs from FileSize. On success it records the
        /// baseline, starts change polling every second, shows the "Open With" dialog, hides the
        /// form and starts the idle timer.
        /// </summary>
        private void downloadFinished()
        {
            timer2.Enabled = false;
			if (DownloadStatus == 2)
			{
				//failed
				MessageBox.Show("Lyckades inte hämta hela filen från Lornerix, var vänlig försök igen", "FEL!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				Application.Exit();
				return;
			}

			FileInfo f = new FileInfo(checkFile);
			lastFilesize = f.Length;
			lastWriteTime = f.LastWriteTime;

			// Second check against the on-disk length, independent of the byte counter the thread
			// used.
			if (lastFilesize != (long)FileSize)
			{
				MessageBox.Show("Lyckades inte hämta hela filen från Lornerix, var vänlig försök igen", "FEL!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				Application.Exit();
				return;
			}

			CheckStage = 2;
            timer2.Interval = 1000;
            timer2.Enabled = true;

            DoOpenFileWith(checkFile, this);

            this.Visible = false;

            LastAction = DateTime.Now;
			// timer3 runs every minute and exits once 30 minutes have passed since LastAction.
			timer3.Interval = 60000;
			timer3.Enabled = true;
			timer3.Start();
        }

        /// <summary>
        /// On Windows major version 6 and later it calls SHOpenWithDialog with OAIF_EXEC so the
        /// chosen program opens the file; on older systems it launches rundll32 with the shell's
        /// OpenAs_RunDLL entry point. f supplies the owner window and may be null.
        /// </summary>
        public static void DoOpenFileWith(string sFilename, Form1 f)
        {
            if (Environment.OSVersion.Version.Major > 5)
            {
                IntPtr owner = IntPtr.Zero;
                if (f != null) owner = f.Handle;
                
                tagOPENASINFO oea = new tagOPENASINFO();// Encapsulate information to be sent to the "Open With.." dialog.
                oea.cszFile = sFilename;
                oea.cszClass = string.Empty;
                oea.oaifInFlags = tagOPEN_AS_INFO_FLAGS.OAIF_EXEC;

                // Show the "Open With.." dialog.
                SHOpenWithDialog(owner, ref oea);
            }
            else
            {
                // The Process object is disposed immediately; nothing waits for the chosen
                // program.
                using (Process p = Process.Start("rundll32", "shell32.dll,OpenAs_RunDLL " + sFilename))
                {
                }
            }
        }

		/// <summary>
		/// Success is judged by the byte count, within less than one byte of FileSize, not by
		/// DownloadFile's return value.
		/// </summary>
		public static void DownloadFileThread()
		{
			DownloadFile(DownloadURL, checkFile);
			if (Math.Abs(FileSize - totDownloaded) < 1) 
				DownloadStatus = 1;
			else
				DownloadStatus = 2;
		}

		/// <summary>
		/// Any reply not starting with "OK", including "-" from PutFileToWeb, becomes status 2.
		/// </summary>
		public static void UploadFileThread()
		{
			string s;
			s = PutFileToWeb(UploadURL, checkFile);
			if (s.Length > 2 && s.Substring(0, 2) == "OK")
				UploadStatus = 1;
			else
				UploadStatus = 2;
		}

        /// <summary>
        /// Runs when timer2 sees UploadStatus non-zero. On success it hides the form, makes the
        /// uploaded state the new baseline and resumes change polling, so the next save is offered
        /// again. On failure it shows an error and exits.
        /// </summary>
        private void uploadFinished()
        {
            timer2.Enabled = false;
			LastAction = DateTime.Now;
			WaitingFile = false;

            if (UploadStatus == 1)
            {
                this.Visible = false;

                FileInfo f = new FileInfo(checkFile);
                lastFilesize = f.Length;
                lastWriteTime = f.LastWriteTime;
                
                CheckStage = 2;
                timer2.Interval = 1000;
                timer2.Enabled = true;
            }

			if (UploadStatus == 2)
			{
				//failed
				MessageBox.Show("Ett fel uppstod i kontakten med Lornerix när filen " + sFilename + " skulle sparas. Filen kommer inte sparas till Lornerix!", "FEL!", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				Application.Exit();
			}
        }

        /// <summary>
        /// Sends a form-encoded UTF-8 POST when PostData is non-empty, otherwise a plain GET, with
        /// 10 s timeouts. It returns "" if sending or getting the response fails; if reading fails
        /// midway it returns the text read so far.
        /// </summary>
        public string GetStrFromWeb(string URL, string PostData)
        {
            HttpWebResponse oWebResponse;
			HttpWebRequest oWebRequest;
			System.IO.Stream oWebStream = null;
			System.IO.Stream oRequest = null;
			string s;
			byte[] oBuffer = new byte[81920];
            byte[] Data;
            Data = null;

            // Data stays null for an empty PostData; it is only used inside the matching POST
            // branch below.
            if (PostData.Length > 0) Data = Encoding.UTF8.GetBytes(PostData);

            oWebRequest = (HttpWebRequest)WebRequest.Create(URL);

            oWebRequest.MaximumAutomaticRedirections = 1;
			oWebRequest.MaximumResponseHeadersLength = 4;
            oWebRequest.Credentials = CredentialCache.DefaultCredentials;
            oWebRequest.Timeout = 10000;
            oWebRequest.ReadWriteTimeout = 10000;

            if (PostData.Length > 0)
            {
                oWebRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
                oWebRequest.ContentLength = Data.Length;
                oWebRequest.Method = "POST";
				oWebRequest.ProtocolVersion = System.Net.HttpVersion.Version11;
				oWebRequest.KeepAlive = true;

                //Write data
                try
                {
                    oRequest = oWebRequest.GetRequestStream();
                    oRequest.Write(Data, 0, Data.Length);
                }
                catch (Exception e)
                {
                    return "";
                }
                try
                {
                    oRequest.Close();
                }
                catch (Exception e)
                {

                }
            }
 
            try
            {
                oWebResponse = (HttpWebResponse)oWebRequest.GetResponse();
            }
			catch (System.Net.WebException wex)
			{
				return "";
			}

            try
            {
                oWebStream = oWebResponse.GetResponseStream();
            }
            catch (Exception e)
            {
                try
                {
                    oWebResponse.Close();
                }
                catch (Exception ex)
                {

                }
                try
                {
                    oWebRequest.Abort();
                }
                catch (Exception ex)
                {

                }
                return "";
            }


			s = "";
            int size;
			try
			{
				size = oWebStream.Read(oBuffer, 0, oBuffer.Length);
				while( size > 0 ) 
				{
					// Each chunk is decoded on its own and appended to the result.
					s += Encoding.UTF8.GetString(oBuffer, 0, size);
					size = oWebStream.Read(oBuffer, 0, oBuffer.Length);
				}
			}
			catch (Exception e)
			{
                try
                {
                    oWebStream.Close();
                }
                catch (Exception ex)
                {

                }
                try
                {
                    oWebResponse.Close();
                }
                catch (Exception ex)
                {

                }
                try
                {
                    oWebRequest.Abort();
                }
                catch (Exception ex)
                {

                }
                return s;
			}

            try
            {oWebStream.Close();}
            catch (Exception e)
            {}
            try
            {oWebResponse.Close();}
            catch (Exception e)
            {}

			return s;
        }

        /// <summary>
        /// Posts the file as an application/octet-stream body and returns the response text. It
        /// returns "-" if the file is missing or writing, getting or reading the response throws,
        /// and UploadFileThread treats "-" as a failure.
        /// </summary>
        public static string PutFileToWeb(string URL, string Filename)
        {
            HttpWebResponse oWebResponse;
			HttpWebRequest oWebRequest;
            System.IO.Stream oRequest;
			System.IO.Stream oWebStream;
			System.IO.StreamReader oStreamReader;
			
			string s;

			long sizeRead;
			byte[] oBuffer = new byte[81920];

			if (!File.Exists(Filename))
			{
				//File not found
				return "-";
			}

            oWebRequest = (HttpWebRequest)WebRequest.Create(URL);

			oWebRequest.MaximumAutomaticRedirections = 1;
			oWebRequest.Credentials = CredentialCache.DefaultCredentials;

            oWebRequest.Method = "POST";
			oWebRequest.ProtocolVersion = System.Net.HttpVersion.Version11;
			oWebRequest.KeepAlive = true;
			oWebRequest.Accept = "*/*";

			oWebRequest.Timeout = 120000;
			// With buffering off, the body is streamed straight to the connection, which requires
			// ContentLength to be set before the request stream is opened.
			oWebRequest.AllowWriteStreamBuffering = false;

            oWebRequest.ContentType = @"application/octet-stream";			

			// Exclusive open, so no other process can write the file while its bytes are sent.
			FileStream fileReadStream = new FileStream(Filename, FileMode.Open, FileAccess.Read,FileShare.None);
			fileReadStream.Seek(0, SeekOrigin.Begin);
			// The declared length must equal the bytes written in the loop below, or the request
			// fails.
			oWebRequest.ContentLength = fileReadStream.Length;

			//Write data
			try
			{
				oRequest = oWebRequest.GetRequestStream();

				do
				{
					sizeRead = fileReadStream.Read(oBuffer, 0, oBuffer.Length);

					if (sizeRead > 0)
					{
						oRequest.Write(oBuffer, 0, (int)sizeRead);
						// Read on the UI thread by timer2 to compute the upload percentage.
						totUploaded += sizeRead;
						Array.Clear(oBuffer, 0, oBuffer.Length);
					}
				}
				while (sizeRead > 0);
			}
			catch (Exception e)
			{
				fileReadStream.Close();
				return "-";
			}

			try
			{
				oWebResponse = (HttpWebResponse)oWebRequest.GetResponse();
			}
			catch (System.Net.WebException wex)
			{
				fileReadStream.Close();
				oRequest.Close();
				return "-";
			}
			
			fileReadStream.Close();
			oRequest.Close();

			try
			{
				oWebStream = oWebResponse.GetResponseStream();
			}
			catch (Exception e)
			{
				oWebResponse.Close();
				return "-";
			}
			try
			{
				oStreamReader = new System.IO.StreamReader(oWebStream, System.Text.Encoding.UTF8);
			}
			catch (Exception e)
			{
				oWebStream.Close();
				oWebResponse.Close();
				return "-";
			}
			try
			{
				s = oStreamReader.ReadToEnd();
			}
			catch (Exception e)
			{
				oStreamReader.Close();
				oWebStream.Close();
				oWebResponse.Close();
				return "-";
			}
			try
			{oStreamReader.Close();}
			catch (Exception e)
			{
				oWebStream.Close();
				oWebResponse.Close();
				return "-";
			}

			oWebStream.Close();
			oWebResponse.Close();

			return s;
        }

        /// <summary>
        /// Dispatches on CheckStage. Progress is a percentage: 3000000 of 4000000 bytes gives 75.
        /// In stage 2, timer2 is disabled during the check so ticks do not overlap; checkLock
        /// re-arms whichever timer the next step needs.
        /// </summary>
        private void timer2_Tick(object sender, System.EventArgs e)
        {
            if (CheckStage == 1 && FileSize > 0)
            {
                progressBar1.Value = (int)(totDownloaded*100 / FileSize);
                // Lets the progress bar repaint before a finished transfer opens a message box or
                // dialog.
                Application.DoEvents();
                if (DownloadStatus != 0) downloadFinished();
            }
			if (CheckStage == 3 && FileSizeSave > 0)
			{
				progressBar1.Value = (int)(totUploaded * 100 / FileSizeSave);
				Application.DoEvents();
                if (UploadStatus != 0) uploadFinished();
            }
            if (CheckStage == 2)
            {
                timer2.Enabled = false;
                if (checkUpdated() == true)
                {
                    checkLock();
                }
                else
                {
                    timer2.Enabled = true;
                }

            }
        }

        /// <summary>
        /// True when checkFile exists and its size or last-write time differs from the recorded
        /// baseline; a missing file reads as unchanged.
        /// </summary>
        private Boolean checkUpdated()
        {
            if ( File.Exists(checkFile) )
            {
                FileInfo f = new FileInfo(checkFile);
                if (f.Length != lastFilesize || f.LastWriteTime != lastWriteTime) return true;
            }
            return false;
        }

        private void timer3_Tick(object sender, System.EventArgs e)
        {
            // Idle exit is postponed while a detected change is being handled.
            if (WaitingFile) return;

			TimeSpan t = DateTime.Now.Subtract(LastAction);
			if (t.TotalMinutes > 30)
			{
                timer1.Enabled = false;
                timer2.Enabled = false;
                timer3.Enabled = false;
				Application.Exit();
			}
        }

        /// <summary>
        /// Reads a string value from HKEY_CURRENT_USER. A missing key or value throws inside the
        /// try, so the result is an empty string.
        /// </summary>
        private string GetRegistrySetting(string RegPath, string RegName)
		{
			string setting = string.Empty;
			try
			{
				RegistryKey key = Registry.CurrentUser.OpenSubKey(RegPath);
				setting = key.GetValue(RegName).ToString();
				key.Close();
			}
			catch (Exception ex) { }
			if (setting == null) setting = string.Empty;
			return setting;
		}

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.label1 = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.button1 = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            this.timer3 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(13, 14);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(161, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Ett ögonblick, kontaktar server...";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 41);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(400, 16);
            this.progressBar1.TabIndex = 1;
            this.progressBar1.Visible = false;
            // 
            // button1
            // 
            this.button1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button1.Location = new System.Drawing.Point(306, 75);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(106, 29);
            this.button1.TabIndex = 2;
            this.button1.Text = "Avbryt";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // timer2
            // 
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
            // 
            // timer3
            // 
            this.timer3.Tick += new System.EventHandler(this.timer3_Tick);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.button1;
            this.ClientSize = new System.Drawing.Size(427, 118);
            this.ControlBox = false;
            this.Controls.Add(this.button1);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Ett ögonblick...";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
