// 测试：像宿主程序那样在主窗体上打开自动更新对话框，像用户那样单击它的按钮、回答它的消息框。
// 更新服务器是测试在 127.0.0.1 上启动的小 HTTP 服务器，地址和应用更新的文件夹见 App.config。
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.ApplicationBlocks.Updater;
using Xunit;

namespace Raltetec.Tools.AutoUpdate.Tests
{
	/// <summary>
	/// xUnit creates a new instance for every test and calls Dispose after it, so the constructor
	/// and Dispose act as per-test setup and teardown. The static server, its files and the updater
	/// singleton are shared by all tests in the process.
	/// </summary>
	public class ApplicationUpdateManagerTests : IDisposable
	{
		//服务器上的文件：路径对应内容
		private static Hashtable mServerFiles = Hashtable.Synchronized(new Hashtable());
		//服务器回答清单以外的文件之前等待的毫秒数
		private static int mServerDelay = 0;
		private static HttpListener mServer = null;
		private static string mApplicationFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "applied");

		private Form mMainForm = null;
		private ApplicationUpdateManager mDialog = null;
		private Thread mHostThread = null;
		//下载完成后、应用之前要删除的已下载的文件或文件夹
		private string mDownloadToRemove = null;

		private delegate bool Condition();

		/// <summary>
		/// Only the first test creates the listener and its serving thread. The background flag
		/// lets the process end while Serve is still blocked in GetContext.
		/// </summary>
		public ApplicationUpdateManagerTests()
		{
			if (mServer == null)
			{
				mServer = new HttpListener();
				mServer.Prefixes.Add("http://127.0.0.1:8391/");
				mServer.Start();
				Thread serverThread = new Thread(new ThreadStart(Serve));
				serverThread.IsBackground = true;
				serverThread.Start();
			}
			// Each test starts with no published files, no delay and an empty application folder,
			// so no applied.txt is left over from an earlier test.
			mServerFiles.Clear();
			mServerDelay = 0;
			if (Directory.Exists(mApplicationFolder)) Directory.Delete(mApplicationFolder, true);
			Directory.CreateDirectory(mApplicationFolder);
			// GetUpdater returns the one updater of the process, so this handler would pile up
			// across tests unless Dispose removes it. Removing it with a new delegate works
			// because delegates compare equal by target and method.
			ApplicationUpdaterManager.GetUpdater().DownloadCompleted += new DownloadCompletedEventHandler(RemoveDownload);
		}

		public void Dispose()
		{
			ApplicationUpdaterManager.GetUpdater().DownloadCompleted -= new DownloadCompletedEventHandler(RemoveDownload);
			// Two tests switch cross-thread checks on, and this flag is static, so it is reset
			// here to keep it from carrying into later tests.
			Control.CheckForIllegalCrossThreadCalls = false;
			//像用户那样先关闭对话框，再关闭主窗体，结束还在运行的宿主程序
			if (mHostThread != null && mHostThread.IsAlive)
			{
				if (!mDialog.IsDisposed) mDialog.Invoke(new MethodInvoker(mDialog.Close));
				WaitFor("对话框关闭", delegate { return mDialog.IsDisposed; });
				mMainForm.Invoke(new MethodInvoker(mMainForm.Close));
				mHostThread.Join(5000);
			}
		}

		/// <summary>
		/// Runs on the download thread when a manifest finishes downloading, and deletes part of
		/// that download. For example, "1.1/readme.txt" removes one file so the later copy throws,
		/// while "1.1" removes the whole folder so the updater aborts activation.
		/// </summary>
		private void RemoveDownload(object sender, ManifestEventArgs e)
		{
			if (mDownloadToRemove == null) return;
			string path = Path.Combine(Path.Combine(mApplicationFolder, "Updates"), mDownloadToRemove);
			if (Directory.Exists(path)) Directory.Delete(path, true);
			else File.Delete(path);
		}

		private static void Serve()
		{
			while (true)
			{
				// Requests are answered one at a time on this thread, so a delay holds up every
				// later request. An unpublished path gets 404, which WebClient turns into a
				// WebException whose message contains 404.
				HttpListenerContext context = mServer.GetContext();
				byte[] content = (byte[]) mServerFiles[context.Request.Url.AbsolutePath];
				if (content == null)
				{
					context.Response.StatusCode = 404;
				}
				else
				{
					// Manifest requests ending in .xml skip the delay, so a scan stays quick while
					// each update file is slow.
					if (!context.Request.Url.AbsolutePath.EndsWith(".xml")) Thread.Sleep(mServerDelay);
					context.Response.OutputStream.Write(content, 0, content.Length);
				}
				context.Response.Close();
			}
		}

		private static void ServerFile(string path, string content)
		{
			mServerFiles[path] = Encoding.UTF8.GetBytes(content);
		}

		//服务器上的两个更新：1.1 有两个文件，1.2 又更新其中一个
		private static void PublishTwoUpdates()
		{
			// There are three files in all. Because 1.2 is applied after 1.1, changes.txt ends up
			// with the 1.2 text while readme.txt keeps 1.1.
			ServerFile("/manifests.xml", "<manifests><manifest id='1.1'><file>readme.txt</file><file>changes.txt</file></manifest><manifest id='1.2'><file>changes.txt</file></manifest></manifests>");
			ServerFile("/1.1/readme.txt", "readme 1.1");
			ServerFile("/1.1/changes.txt", "changes 1.1");
			ServerFile("/1.2/changes.txt", "changes 1.2");
		}

		//服务器上只有更新 1.1
		private static void PublishOneUpdate()
		{
			PublishTwoUpdates();
			ServerFile("/manifests.xml", "<manifests><manifest id='1.1'><file>readme.txt</file><file>changes.txt</file></manifest></manifests>");
		}

		//检测出更新
		private void Scan()
		{
			Click("btnScan");
			WaitFor("检测完成", delegate { return Find("btnUpdate").Enabled; });
			Assert.StartsWith("检测完成", Find("txtUpdateInfo").Text);
		}

		//检测出更新，单击“更新”并确认
		private void StartUpdate()
		{
			OpenDialog();
			Scan();
			Click("btnUpdate");
			Answer("OK");
		}

		//像宿主程序那样：主窗体显示后在它上面打开对话框
		private void OpenDialog()
		{
			mHostThread = new Thread(new ThreadStart(RunHost));
			// The host runs its own message loop on this STA thread. The test thread reaches the
			// dialog only by reading it or through Invoke and BeginInvoke.
			mHostThread.SetApartmentState(ApartmentState.STA);
			mHostThread.Start();
			WaitFor("对话框打开", delegate { return mDialog != null && mDialog.Visible && Find("txtUpdateInfo").Text != ""; });
		}

		private void RunHost()
		{
			mMainForm = new Form();
			mMainForm.Shown += new EventHandler(MainForm_Shown);
			Application.Run(mMainForm);
		}

		private void MainForm_Shown(object sender, EventArgs e)
		{
			using (ApplicationUpdateManager dialog = new ApplicationUpdateManager())
			{
				dialog.MsgTitle = "测试";
				// Assigned before Update so that the test thread can reach the dialog while Update
				// is still running on this thread.
				mDialog = dialog;
				dialog.Update(mMainForm, true);
			}
		}

		private Control Find(string name)
		{
			return mDialog.Controls.Find(name, true)[0];
		}

		private void Click(string name)
		{
			// BeginInvoke is used rather than Invoke because a click may show a modal message box.
			// Invoke would then block until Answer clicked that box from this same thread.
			mDialog.BeginInvoke(new MethodInvoker(((Button) Find(name)).PerformClick));
		}

		/// <summary>
		/// Polls every 50 ms for up to 20 seconds and fails the test with the given label on
		/// timeout. An InvalidOperationException, such as Application.OpenForms changing while it
		/// is enumerated or a control being read from the wrong thread, counts as "not yet". Any
		/// other exception fails the test at once.
		/// </summary>
		private static void WaitFor(string what, Condition condition)
		{
			DateTime end = DateTime.Now.AddSeconds(20);
			while (true)
			{
				try
				{
					if (condition()) return;
				}
				catch (InvalidOperationException)
				{
				}
				Assert.True(DateTime.Now < end, "等待超时：" + what);
				Thread.Sleep(50);
			}
		}

		//等消息框出现，像用户那样单击它的按钮，返回它的标题和内容
		private static string Answer(string buttonText)
		{
			Form messageBox = null;
			Button button = null;
			WaitFor("消息框", delegate
			{
				foreach (Form form in Application.OpenForms)
				{
					// Takes the last visible form whose runtime type is named MessageBoxForm. The
					// button is matched by its exact text, such as OK, Cancel, Yes or No.
					if (form.GetType().Name == "MessageBoxForm" && form.Visible) messageBox = form;
				}
				if (messageBox == null) return false;
				foreach (Control control in messageBox.Controls)
				{
					if (control.Text == buttonText) button = (Button) control;
				}
				return button != null;
			});
			// Joins the title and the text read from the non-public msgbox_text field with a bar.
			// With MsgTitle set to 测试, the cancel question gives "测试|取消更新操作吗？..." plus the rest of
			// its text.
			string message = messageBox.Text + "|" + messageBox.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(messageBox);
			messageBox.BeginInvoke(new MethodInvoker(button.PerformClick));
			WaitFor("消息框关闭", delegate { return !messageBox.Visible; });
			return message;
		}

		[Fact]
		public void OpenOverMainFormShowsLoadState()
		{
			OpenDialog();
			Assert.True(Find("btnScan").Enabled);
			Assert.False(Find("btnUpdate").Enabled);
			Assert.StartsWith("单击“检测”按钮", Find("txtUpdateInfo").Text);
			Assert.Equal(52, ((PictureBox) Find("pictureBox1")).Image.Width);
			Assert.Same(mMainForm, mDialog.Owner);
			//空闲时关闭按钮关闭对话框，宿主程序继续运行
			Click("btnClose");
			WaitFor("对话框关闭", delegate { return mDialog.IsDisposed; });
			// Closing while idle closes only the dialog; the main form keeps the host thread
			// running.
			Assert.True(mHostThread.IsAlive);
		}

		[Fact]
		public void HaveNewVersionAsksServerWithoutWindow()
		{
			PublishOneUpdate();
			using (ApplicationUpdateManager dialog = new ApplicationUpdateManager())
			{
				// The application folder is empty, so no applied.txt exists and manifest 1.1
				// counts as new.
				Assert.True(dialog.HaveNewVersion());
				//服务器出错时异常被重新抛出
				mServerFiles.Clear();
				Assert.Throws<WebException>(delegate { dialog.HaveNewVersion(); });
			}
		}

		[Fact]
		public void ScanFindsUpdatesOrSaysCurrent()
		{
			PublishTwoUpdates();
			OpenDialog();
			Scan();
			// An empty manifest list yields no updates, so the second scan disables the update
			// button.
			ServerFile("/manifests.xml", "<manifests />");
			Click("btnScan");
			WaitFor("更新按钮不可用", delegate { return !Find("btnUpdate").Enabled; });
			Assert.StartsWith("当前程序的版本是最新的", Find("txtUpdateInfo").Text);
		}

		[Fact]
		public void ScanShowsServerError()
		{
			OpenDialog();
			Click("btnScan");
			string message = Answer("OK");
			Assert.StartsWith("测试|检测升级服务器是否有新版本软件时出现错误！", message);
			Assert.Contains("404", message);
			Assert.False(Find("btnUpdate").Enabled);
		}

		[Fact]
		public void UpdateDownloadsAppliesAndClosesHost()
		{
			PublishTwoUpdates();
			OpenDialog();
			Scan();
			//确认框上单击取消不做任何事
			Click("btnUpdate");
			Assert.StartsWith("测试|更新过程需要重新启动程序", Answer("Cancel"));
			Assert.True(Find("btnUpdate").Enabled);
			Click("btnUpdate");
			Answer("OK");
			Assert.StartsWith("自动更新|更新完成", Answer("OK"));
			//不再询问：对话框、主窗体和宿主程序都关闭了，两个更新都已应用
			Assert.True(mHostThread.Join(10000));
			Assert.Equal("readme 1.1", File.ReadAllText(Path.Combine(mApplicationFolder, "readme.txt")));
			Assert.Equal("changes 1.2", File.ReadAllText(Path.Combine(mApplicationFolder, "changes.txt")));
			using (ApplicationUpdateManager dialog = new ApplicationUpdateManager())
			{
				Assert.False(dialog.HaveNewVersion());
			}
		}

		[Fact]
		public void CancelDuringDownloadAsksThenCancelsAll()
		{
			PublishTwoUpdates();
			// Each of the three update files now takes two seconds to serve, which leaves time to
			// cancel mid-download.
			mServerDelay = 2000;
			StartUpdate();
			//进度条按文件移动：三个文件下载了一个
			WaitFor("第一个文件下载完", delegate { return ((ProgressBar) Find("prg")).Value == 33; });
			Assert.Equal("取 消(&C)", Find("btnClose").Text);
			Click("btnClose");
			Assert.StartsWith("测试|取消更新操作吗？", Answer("No"));
			Click("btnClose");
			Answer("Yes");
			Assert.StartsWith("测试|更新过程已经取消。", Answer("OK"));
			WaitFor("按钮复位", delegate { return Find("btnClose").Text == "关 闭(&C)" && Find("btnUpdate").Enabled && Find("btnScan").Enabled; });
			//等正在下载的文件结束：对话框仍然打开，没有应用任何文件，下载的文件已丢弃
			Thread.Sleep(2500);
			Assert.True(mDialog.Visible);
			Assert.Empty(Directory.GetFiles(mApplicationFolder));
			// Updates exists because the first manifest's folder was created inside it. An empty
			// listing means no cancelled manifest kept a folder.
			Assert.Empty(Directory.GetDirectories(Path.Combine(mApplicationFolder, "Updates")));
		}

		[Fact]
		public void DownloadErrorIsShownThenRetryAppliesAll()
		{
			PublishTwoUpdates();
			mServerFiles.Remove("/1.2/changes.txt");
			//像 Windows 在调试器下那样，不许在别的线程上使用窗体和控件
			Control.CheckForIllegalCrossThreadCalls = true;
			StartUpdate();
			string message = Answer("OK");
			Assert.StartsWith("测试|文件下载过程中出现错误！", message);
			Assert.Contains("404", message);
			WaitFor("更新按钮可用", delegate { return Find("btnUpdate").Enabled && Find("btnClose").Text == "关 闭(&C)"; });
			// Nothing is applied after the error, not even 1.1, which downloaded fully.
			Assert.Empty(Directory.GetFiles(mApplicationFolder));
			//文件恢复后再次更新，两个更新都被应用；重启提示框上单击取消，等待手动重启
			ServerFile("/1.2/changes.txt", "changes 1.2");
			Click("btnUpdate");
			Answer("OK");
			Assert.StartsWith("自动更新|更新完成", Answer("Cancel"));
			// Waits until changes.txt holds the 1.2 text rather than checking only once.
			WaitFor("第二个更新已应用", delegate { return File.Exists(Path.Combine(mApplicationFolder, "changes.txt")) && File.ReadAllText(Path.Combine(mApplicationFolder, "changes.txt")) == "changes 1.2"; });
			Assert.False(Find("btnScan").Enabled);
			Assert.False(Find("btnUpdate").Enabled);
		}

		[Fact]
		public void ActivationErrorIsShownAndUpdateEnabledAgain()
		{
			PublishOneUpdate();
			// readme.txt is the first file of 1.1, so its copy fails before anything is applied
			// and applied.txt is never appended. HaveNewVersion therefore still reports 1.1 as
			// new.
			mDownloadToRemove = "1.1/readme.txt";
			StartUpdate();
			Assert.StartsWith("测试|应用更新出现错误！", Answer("OK"));
			WaitFor("更新按钮可用", delegate { return Find("btnUpdate").Enabled && Find("btnClose").Text == "关 闭(&C)"; });
			using (ApplicationUpdateManager dialog = new ApplicationUpdateManager())
			{
				Assert.True(dialog.HaveNewVersion());
			}
		}

		[Fact]
		public void AbortedActivationPromptsRestart()
		{
			PublishOneUpdate();
			// The whole 1.1 download folder is deleted, so activation is aborted before any file
			// is copied and the application folder stays empty.
			mDownloadToRemove = "1.1";
			//像 Windows 在调试器下那样，不许在别的线程上使用窗体和控件
			Control.CheckForIllegalCrossThreadCalls = true;
			StartUpdate();
			//单击取消：程序不关闭，等待手动重启
			Assert.StartsWith("测试|自动更新被挂起", Answer("Cancel"));
			WaitFor("等待手动重启", delegate { return Find("lblProcessInfo").Text == "重新启动程序..." && Find("btnClose").Text == "关 闭(&C)"; });
			Assert.False(Find("btnUpdate").Enabled);
			Assert.True(mHostThread.IsAlive);
			Assert.Empty(Directory.GetFiles(mApplicationFolder));
		}
	}
}
