/*
 * Drives a modal dialog through the updater block's check, download, activate and restart cycle.
 * Scanning stores the available manifests and their file count. Update starts an asynchronous
 * download whose events arrive on updater threads and are marshalled to the dialog's UI thread.
 * Once every manifest has downloaded, activation runs, and each activation outcome is counted. A
 * worker thread waits for that count before closing the dialog, then the main form, then the
 * application. Shared flags and the close button's caption decide whether prompts appear and what
 * a click on that button does.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.ApplicationBlocks.Updater;
using System.Threading;

namespace Raltetec.Tools.AutoUpdate
{
	/// <summary>
	/// The close button's caption serves as the mode switch: "关 闭(&amp;C)" means idle, and any
	/// other caption means a download is running, so that a click cancels instead of closing.
	/// </summary>
	public class ApplicationUpdateManager : System.Windows.Forms.Form
	{
		//保存包含当前应用程序更新信息的表单的引用
		private System.Windows.Forms.Form mMainForm = null;
		//用来保存传递事件的总个数
		private int mManifestBeActivatedCount;
		//用来保存更新的清单
		private Microsoft.ApplicationBlocks.Updater.Manifest [] mManifests;
		//用来保存所有的要升级的清单
		ArrayList mManifestsToBeActivated = new ArrayList();
		//用来保存可以应用的清单的总个数
		private int mApplicableManifestCount = 0;
		//保存消息框的title
		private string mMsgTitle;
		//用来保存要更新的文件总数
		private int mUpdateFilesCount;
		//用来保存已经下载的文件数
		private int mDownloadedFileCount;
		//保存是否已经提示了重启提示框
		private bool mHavePromptRestart = false;
		//保存是否已经提示了文件下载错误
		private bool mHavePromptDownloadError = false;
		//保存用户是否已经在更新完成的提示框上确认了重启
		private bool mRestartConfirmed = false;
		//用来保存关闭应用程序的线程
		private Thread mCloseAppThread = null;
		//自动更新程序主类对象
		private Microsoft.ApplicationBlocks.Updater.ApplicationUpdaterManager mUpdater = null;

		#region Designer items
		private System.Windows.Forms.Button btnUpdate;
		private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.Button btnScan;
		private System.Windows.Forms.GroupBox grpUpdate;
		private System.Windows.Forms.ProgressBar prg;
		private System.Windows.Forms.Label lblProcessInfo;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label txtUpdateInfo;
		private System.ComponentModel.Container components = null;
		#endregion

		#region Windows Form Designer generated code
		
		/// <summary>
		/// Lays out the scan, update and close buttons in tab order along the bottom, above them a
		/// group box with the icon, the two text labels and the progress bar. Through CancelButton,
		/// Esc goes to btnClose, so it follows the same close-or-cancel logic.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ApplicationUpdateManager));
			this.btnUpdate = new System.Windows.Forms.Button();
			this.btnClose = new System.Windows.Forms.Button();
			this.btnScan = new System.Windows.Forms.Button();
			this.grpUpdate = new System.Windows.Forms.GroupBox();
			this.lblProcessInfo = new System.Windows.Forms.Label();
			this.prg = new System.Windows.Forms.ProgressBar();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.txtUpdateInfo = new System.Windows.Forms.Label();
			this.grpUpdate.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnUpdate
			// 
			this.btnUpdate.Location = new System.Drawing.Point(313, 110);
			this.btnUpdate.Name = "btnUpdate";
			this.btnUpdate.Size = new System.Drawing.Size(70, 22);
			this.btnUpdate.TabIndex = 1;
			this.btnUpdate.Text = "更 新(&U)";
			this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
			// 
			// btnClose
			// 
			this.btnClose.Location = new System.Drawing.Point(389, 110);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(70, 22);
			this.btnClose.TabIndex = 2;
			this.btnClose.Text = "关 闭(&C)";
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// 
			// btnScan
			// 
			this.btnScan.Location = new System.Drawing.Point(237, 110);
			this.btnScan.Name = "btnScan";
			this.btnScan.Size = new System.Drawing.Size(70, 22);
			this.btnScan.TabIndex = 0;
			this.btnScan.Text = "检 测(&S)";
			this.btnScan.Click += new System.EventHandler(this.btnScan_Click);
			// 
			// grpUpdate
			// 
			this.grpUpdate.Controls.Add(this.txtUpdateInfo);
			this.grpUpdate.Controls.Add(this.pictureBox1);
			this.grpUpdate.Controls.Add(this.lblProcessInfo);
			this.grpUpdate.Controls.Add(this.prg);
			this.grpUpdate.Location = new System.Drawing.Point(6, 3);
			this.grpUpdate.Name = "grpUpdate";
			this.grpUpdate.Size = new System.Drawing.Size(465, 98);
			this.grpUpdate.TabIndex = 3;
			this.grpUpdate.TabStop = false;
			// 
			// lblProcessInfo
			// 
			this.lblProcessInfo.Location = new System.Drawing.Point(71, 49);
			this.lblProcessInfo.Name = "lblProcessInfo";
			this.lblProcessInfo.Size = new System.Drawing.Size(383, 20);
			this.lblProcessInfo.TabIndex = 1;
			// 
			// prg
			// 
			this.prg.Location = new System.Drawing.Point(71, 73);
			this.prg.Name = "prg";
			this.prg.Size = new System.Drawing.Size(383, 12);
			this.prg.TabIndex = 2;
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(9, 23);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(52, 52);
			this.pictureBox1.TabIndex = 4;
			this.pictureBox1.TabStop = false;
			// 
			// txtUpdateInfo
			// 
			this.txtUpdateInfo.BackColor = System.Drawing.SystemColors.Control;
			this.txtUpdateInfo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.txtUpdateInfo.Location = new System.Drawing.Point(71, 17);
			this.txtUpdateInfo.Name = "txtUpdateInfo";
			this.txtUpdateInfo.Size = new System.Drawing.Size(383, 22);
			this.txtUpdateInfo.TabIndex = 5;
			this.txtUpdateInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// ApplicationUpdateManager
			//
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
			this.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(236)), ((System.Byte)(233)), ((System.Byte)(216)));
			this.CancelButton = this.btnClose;
			//CancelButton 会把按钮的 DialogResult 设为 Cancel；此按钮在下载过程中不能关闭对话框，由它的 Click 事件决定是否关闭
			this.btnClose.DialogResult = System.Windows.Forms.DialogResult.None;
			this.ClientSize = new System.Drawing.Size(476, 139);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.grpUpdate,
																		  this.btnUpdate,
																		  this.btnClose,
																		  this.btnScan});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ApplicationUpdateManager";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "自动更新";
			this.Load += new System.EventHandler(this.ApplicationUpdateManager_Load);
			this.grpUpdate.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		//获取和设置 mMsgTitle 保存的值
		public string MsgTitle
		{
			get
			{
				return this.mMsgTitle;
			}
			set
			{
				this.mMsgTitle = value;
			}
		}

		/// <summary>
		/// GetUpdater returns the updater object shared by the process, so the handlers must be
		/// registered here before any download can raise events, and removed again in Dispose.
		/// </summary>
		public ApplicationUpdateManager()
		{
			InitializeComponent();
			mMainForm = null;
			mMsgTitle = "提示";
			//获取自动更新程序对象并注册事件
			mUpdater = Microsoft.ApplicationBlocks.Updater.ApplicationUpdaterManager.GetUpdater();
			mUpdater.DownloadStarted += new DownloadStartedEventHandler(this.updater_DownloadStarted);
			mUpdater.DownloadProgress += new DownloadProgressEventHandler(this.updater_DownloadProgress);
			mUpdater.DownloadCompleted += new DownloadCompletedEventHandler(this.updater_DownloadCompleted);
			mUpdater.DownloadError += new DownloadErrorEventHandler(this.updater_DownloadError);
			mUpdater.ActivationInitializing += new ActivationInitializingEventHandler(this.updater_ActivationInitializing);
			mUpdater.ActivationStarted += new ActivationStartedEventHandler(this.updater_ActivationStarted);
			mUpdater.ActivationInitializationAborted += new ActivationInitializationAbortedEventHandler(this.updater_ActivationInitializationAborted);
			mUpdater.ActivationError += new ActivationErrorEventHandler(this.updater_ActivationError);
			mUpdater.ActivationCompleted += new ActivationCompletedEventHandler(this.updater_ActivationCompleted);
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				//注销在进程唯一的更新程序上登记的事件，使关闭后的对话框不再响应
				mUpdater.DownloadStarted -= new DownloadStartedEventHandler(this.updater_DownloadStarted);
				mUpdater.DownloadProgress -= new DownloadProgressEventHandler(this.updater_DownloadProgress);
				mUpdater.DownloadCompleted -= new DownloadCompletedEventHandler(this.updater_DownloadCompleted);
				mUpdater.DownloadError -= new DownloadErrorEventHandler(this.updater_DownloadError);
				mUpdater.ActivationInitializing -= new ActivationInitializingEventHandler(this.updater_ActivationInitializing);
				mUpdater.ActivationStarted -= new ActivationStartedEventHandler(this.updater_ActivationStarted);
				mUpdater.ActivationInitializationAborted -= new ActivationInitializationAbortedEventHandler(this.updater_ActivationInitializationAborted);
				mUpdater.ActivationError -= new ActivationErrorEventHandler(this.updater_ActivationError);
				mUpdater.ActivationCompleted -= new ActivationCompletedEventHandler(this.updater_ActivationCompleted);
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// The main form stored here is the one CloseApplication closes after the dialog, and the
		/// owner of the general download error box. ShowDialog blocks until this dialog closes.
		/// </summary>
		public void Update(System.Windows.Forms.Form mainForm, bool showUIForm)
		{
			mMainForm = mainForm;
			this.ShowDialog(mainForm);
		}

		//检测服务器上是否有新版本
		public bool HaveNewVersion()
		{
			try
			{
				if (mUpdater.CheckForUpdates().Length > 0)
				{
					return true;
				}
				return false;
			}
			catch (System.Exception erro)
			{
				throw erro;
			}
		}


		#region Event handlers and their helpers

		private void btnClose_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Compares against the idle caption; btnUpdate_Click sets the other caption, and
				// only after a scan has filled mManifests, so the cancel branch always has
				// manifests to loop over.
				if(this.btnClose.Text == "关 闭(&C)")
				{
					this.Close();
				}
				else
				{
					//询问是否取消更新
					DialogResult result = MessageBox.Show(this,"取消更新操作吗？",this.mMsgTitle,MessageBoxButtons.YesNo,MessageBoxIcon.Question);
					if (result == DialogResult.No) return;
					DisplayProcessInfo("正在取消更新操作...");
					// Setting both flags first stops the cancellation from causing a download
					// error box or a restart prompt in the event handlers that may still fire.
					mHavePromptDownloadError = true;
					mHavePromptRestart = true;
					//取消更新过程
					for (int i=0;i<mManifests.Length;i++)
					{
						mUpdater.CancelDownload(mManifests[i]);
					}
					mUpdater.CancelPendingUpdates();
					DisplayProcessInfo("更新过程已经取消...");
					MessageBox.Show(this,"更新过程已经取消。",this.mMsgTitle,MessageBoxButtons.OK,MessageBoxIcon.Information);
					DisplayProcessInfo("");
					this.btnClose.Text = "关 闭(&C)";
					this.btnScan.Enabled = true;
					this.btnUpdate.Enabled = true;
				}
			}
			catch (System.Exception erro)
			{
				MessageBox.Show(this,"取消更新出现错误！\r\n错误描述：" + erro.Message,this.mMsgTitle,MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
		}

		private void ApplicationUpdateManager_Load(object sender, System.EventArgs e)
		{
			this.btnScan.Enabled = true;
			// Update stays disabled until a scan finds manifests.
			this.btnUpdate.Enabled = false;
			this.txtUpdateInfo.BackColor = Color.White;
			this.txtUpdateInfo.BackColor = System.Drawing.SystemColors.Control;
			DisplayInfomation("单击“检测”按钮，查看是否存在更新版本...");
			DisplayProcessInfo("");
		}

		private void btnScan_Click(object sender, System.EventArgs e)
		{
			try
			{
				DisplayProcessInfo("正在检测...");
				//开始检测清单信息
				mManifests = mUpdater.CheckForUpdates();
				// DownloadCompleted compares its list length to this count to know that every
				// manifest has finished downloading.
				mApplicableManifestCount = mManifests.Length;
				//等待1秒钟，让“正在检测...”的提示能被看到
				Thread.Sleep(1000);
				DisplayProcessInfo("");
				//清空文件数
				mUpdateFilesCount = 0;
				//清空已下载文件数
				mDownloadedFileCount = 0;
				//如果更新服务器上有新文件
				if (mManifests.Length > 0)
				{
					//计算出当前可以更新的清单中包含的文件数
					for (int i=0;i<mManifests.Length;i++)
					{
						// Total files across all manifests, for example 3 + 5 = 8, is the
						// denominator of the progress bar.
						mUpdateFilesCount = mUpdateFilesCount + mManifests[i].Files.Count;
					}
					DisplayInfomation("检测完成，单击“更新”按钮下载新程序...");
					this.btnUpdate.Enabled = true;
					this.btnUpdate.Focus();
				}
				else
				{
					DisplayInfomation("当前程序的版本是最新的，不需要进行更新操作。");
					this.btnUpdate.Enabled = false;
					this.btnClose.Focus();
				}
			}
			catch(System.Net.WebException erro)
			{
				// Matches the localized text of the web exception message, so a 404 is treated as
				// no new version rather than as an error.
				if(erro.Message.IndexOf("(404) 未找到") != -1)
				{
					MessageBox.Show(this,"没有在服务器上检测到新版本的软件。",this.mMsgTitle);
				}
				else
				{
					MessageBox.Show(this,"检测升级服务器是否有新版本软件时出现错误！\r\n错误描述：" + erro.Message,this.mMsgTitle,MessageBoxButtons.OK,MessageBoxIcon.Error);
				}
			}
			catch (System.Exception erro)
			{
				MessageBox.Show(this,"检测升级服务器是否有新版本软件时出现错误！\r\n错误描述：" + erro.Message,this.mMsgTitle,MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
		}

		private void btnUpdate_Click(object sender, System.EventArgs e)
		{
			try
			{
				if (MessageBox.Show(this,"更新过程需要重新启动程序，请确定正在编辑的数据已经保存。",this.mMsgTitle,MessageBoxButtons.OKCancel,MessageBoxIcon.Information)==DialogResult.Cancel)
				{
					this.btnClose.Focus();
					return;
				}
				// Disabling both buttons and switching the close caption puts the dialog into the
				// downloading mode; Update() repaints the button at once, because the click
				// handler has not returned yet.
				this.btnScan.Enabled = false;
				this.btnUpdate.Enabled = false;
				this.btnClose.Text = "取 消(&C)";
				this.btnClose.Update();
				DisplayProcessInfo("准备开始下载文件...");
				// Resetting the flags lets this run show its own error and restart prompts even
				// after an earlier cancelled or failed run.
				mHavePromptRestart = false;
				mHavePromptDownloadError = false;
				//设置所有文件为挂起状态
				foreach (Manifest m in mManifests)
					m.Apply = true;
				//清空所有已下载了的文件数和上次未应用的清单
				mDownloadedFileCount = 0;
				// A fresh list keeps the count in DownloadCompleted from including manifests from
				// a previous attempt.
				mManifestsToBeActivated.Clear();
				//开始通知下载文件
				mUpdater.BeginDownload(mManifests);
			}
			catch (System.Exception erro)
			{
				MessageBox.Show(this,"更新出现错误！\r\n错误描述：" + erro.Message,this.mMsgTitle,MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
		}

		private void updater_DownloadStarted(object sender, Microsoft.ApplicationBlocks.Updater.DownloadStartedEventArgs e)
		{
			//下载事件来自更新程序的线程，界面要在对话框的界面线程上更新
			if (this.InvokeRequired)
			{
				this.Invoke(new DownloadStartedEventHandler(this.updater_DownloadStarted), new object[] {sender, e});
				return;
			}
			this.prg.Value = 0;
		}


		private void updater_DownloadProgress(object sender, Microsoft.ApplicationBlocks.Updater.DownloadProgressEventArgs e)
		{
			try
			{
				if (this.InvokeRequired)
				{
					this.Invoke(new DownloadProgressEventHandler(this.updater_DownloadProgress), new object[] {sender, e});
					return;
				}
				DisplayProcessInfo("正在下载文件...");
				// Each progress event counts as one file. With 3 of 8 files the ratio is 0.375,
				// and Convert.ToInt32(37.5) rounds to the even 38.
				mDownloadedFileCount++;
				//计算进度条位置
				if (this.mDownloadedFileCount < this.mUpdateFilesCount)
				{
					decimal downloadedRatio = 0;
					decimal downloaded = 0;
					decimal total = 0;
					if (mUpdateFilesCount != 0)
					{
						downloaded = this.mDownloadedFileCount;
						total = this.mUpdateFilesCount;
						downloadedRatio = (downloaded / total);
					}
					this.prg.Value = Convert.ToInt32(100 * (downloadedRatio < 0 ? 0 : downloadedRatio));
				}
				else
				{
					// Once the count reaches or passes the total, the bar is pinned at 100, which
					// keeps Value within the bar's range even if more events arrive than files
					// were counted.
					this.prg.Value = 100;
				}
				this.prg.Refresh();
			}
			catch
			{ 
			}
		}

		private void updater_DownloadCompleted(object sender, Microsoft.ApplicationBlocks.Updater.ManifestEventArgs e)
		{
			try
			{
				if (this.InvokeRequired)
				{
					this.Invoke(new DownloadCompletedEventHandler(this.updater_DownloadCompleted), new object[] {sender, e});
					return;
				}
				// Activation waits until every scanned manifest has completed; the counter of
				// activation outcomes is reset so CloseApplication waits for this round.
				mManifestsToBeActivated.Add(e.Manifest);
				if (mManifestsToBeActivated.Count == mApplicableManifestCount)
				{
					DisplayProcessInfo("下载完成");
					this.prg.Value = 100;
					mManifestBeActivatedCount = 0;
					//开始应用更新
					this.Invoke(new ActivateCallHandler(this.ActivateCall));
				}
			}
			catch
			{ 
			}
		}

		private void updater_DownloadError(object sender, Microsoft.ApplicationBlocks.Updater.ManifestErrorEventArgs e)
		{
			try
			{
				if (this.InvokeRequired)
				{
					this.Invoke(new DownloadErrorEventHandler(this.updater_DownloadError), new object[] {sender, e});
					return;
				}
				// Only the first error of a run is shown; the flag is also set by a user cancel.
				// Every error still cancels all downloads and pending updates and returns the
				// buttons to the idle state.
				if(mHavePromptDownloadError == false)
				{
					if(e.Exception.Message.IndexOf("(404) 未找到") != -1)
					{
						MessageBox.Show(this,"没有找到要下载的文件，请与技术支持人员联系。",this.mMsgTitle);
					}
					else
					{
						MessageBox.Show(mMainForm,"文件下载过程中出现错误！\r\n错误信息为：" + e.Exception.Message,this.mMsgTitle,MessageBoxButtons.OK,MessageBoxIcon.Error);
					}
					mHavePromptDownloadError = true;
				}

				for (int i=0;i<mManifests.Length;i++)
				{
					mUpdater.CancelDownload(mManifests[i]);
				}
				mUpdater.CancelPendingUpdates();
				this.btnUpdate.Enabled=true;
				this.btnClose.Text = "关 闭(&C)";
				this.btnClose.Update();
			}
			catch
			{ 
			}
		}

		private void updater_ActivationInitializing(object sender, Microsoft.ApplicationBlocks.Updater.ManifestEventArgs e)
		{
			try
			{
				// Only updates the process label; DisplayProcessInfo swallows any exception.
				DisplayProcessInfo("准备应用更新文件...");
			}
			catch
			{ 
			}
		}

		private void updater_ActivationStarted(object sender, Microsoft.ApplicationBlocks.Updater.ManifestEventArgs e)
		{
			try
			{
				DisplayProcessInfo("开始应用更新文件...");
			}
			catch
			{ 
			}
		}

		private void updater_ActivationInitializationAborted(object sender, Microsoft.ApplicationBlocks.Updater.ManifestEventArgs e)
		{
			try
			{
				// Like ActivationError and ActivationCompleted, this adds to the count
				// CloseApplication waits on. Only the first abort starts the close thread, and the
				// finally block keeps later aborts and completions from prompting even if this one
				// threw.
				mManifestBeActivatedCount++;
				if (mHavePromptRestart == true) return;
				mHavePromptRestart = true;
				this.Activate();
				if (mCloseAppThread == null)
				{
					mCloseAppThread = new Thread(new ThreadStart(this.CloseApplication));
					mCloseAppThread.Start();
				}
			}
			catch (System.Exception erro)
			{
				MessageBox.Show(this,"自动更新被挂起后出现错误！\r\n错误描述：" + erro.Message + "\r\n\r\n请重新启动应用程序以验证更新是否成功。");
			}
			finally
			{
				mHavePromptRestart = true;
			}
		}

		private void updater_ActivationError(object sender, Microsoft.ApplicationBlocks.Updater.ManifestErrorEventArgs e)
		{
			try
			{
				// Counts the failure so CloseApplication's wait can still end, and discards
				// remaining pending updates.
				mManifestBeActivatedCount++;
				mUpdater.CancelPendingUpdates();
				MessageBox.Show(this,"应用更新出现错误！\r\n错误信息：" + e.Exception.Message,this.mMsgTitle,MessageBoxButtons.OK,MessageBoxIcon.Error);
				this.btnClose.Text = "关 闭(&C)";
				this.btnUpdate.Enabled = true;
			}
			catch
			{ 
			}
		}

		private void updater_ActivationCompleted(object sender, Microsoft.ApplicationBlocks.Updater.ActivationCompleteEventArgs e)
		{
			try
			{
				mManifestBeActivatedCount++;
				// Skipped when a cancel or an earlier abort or completion has already handled the
				// restart. If the user confirms, CloseApplication runs without prompting again;
				// either way the dialog is left in its finished state.
				if (this.mHavePromptRestart == true) return;
				this.Activate();
				if (MessageBox.Show(this,"更新完成，程序需要重新启动以应用更新。\r\n单击 确定 按钮自动关闭程序，单击 取消 按钮手动关闭程序。","自动更新",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)==DialogResult.OK)
				{
					mRestartConfirmed = true;
					System.Threading.Thread t = new Thread(new ThreadStart(this.CloseApplication));
					t.Start();
				}
				DisplayProcessInfo("重新启动程序...");
				this.btnScan.Enabled = false;
				this.btnUpdate.Enabled = false;
				this.btnClose.Text = "关 闭(&C)";
				this.btnClose.Focus();
				mHavePromptRestart = true;
			}
			catch
			{ 
			}
		}

		//在界面线程上显示提示框
		private delegate DialogResult ShowMessageHandler(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon);
		//使用回调函数的方式启动应用更新过程
		public delegate void ActivateCallHandler();
		private void ActivateCall()
		{
			try
			{
				//调用应用更新事件
				mUpdater.Activate((Microsoft.ApplicationBlocks.Updater.Manifest[]) mManifestsToBeActivated.ToArray(typeof(Microsoft.ApplicationBlocks.Updater.Manifest)));
				//清除挂起数
				mManifestsToBeActivated.Clear();
			}
			catch (System.Exception erro)
			{
				MessageBox.Show(this,"应用更新出现错误！\r\n错误信息：" + erro.Message,this.mMsgTitle,MessageBoxButtons.OK,MessageBoxIcon.Error);
				this.btnClose.Text = "关 闭(&C)";
				this.btnUpdate.Enabled = true;
			}
		}

		//显示当前正在进行的操作
		private void DisplayInfomation(string displayString)
		{
			try
			{
				this.txtUpdateInfo.Text = displayString;
				this.txtUpdateInfo.Refresh();
			}
			catch
			{ 
			}
		}

		//显示处理过程信息
		private void DisplayProcessInfo(string displayString)
		{
			try
			{
				this.lblProcessInfo.Text = displayString;
				this.lblProcessInfo.Refresh();
			}
			catch
			{ 
			}
		}

		//关闭应用程序
		private void CloseApplication()
		{
			// Runs on its own thread and spins until one activation outcome per scanned manifest
			// has been counted; with two manifests it waits for two Completed, Aborted or Error
			// events.
			if (mManifests !=null)
				//循环，等待所有文件都更新完成后，才允许重启应用程序
				while (mManifestBeActivatedCount < mManifests.Length)
				{
					Application.DoEvents();
				}
			Thread.Sleep( 1000 );
			//已经确认过重启时不再询问；提示框和界面的操作都在对话框的界面线程上进行
			if (mRestartConfirmed || (DialogResult)this.Invoke(new ShowMessageHandler(MessageBox.Show),new object[] {this,"自动更新被挂起，程序需要重新启动以应用更新。\r\n单击 确定 按钮自动关闭程序，单击 取消 按钮手动关闭程序。",this.mMsgTitle,MessageBoxButtons.OKCancel,MessageBoxIcon.Question})==DialogResult.OK)
			{
				// The dialog closes first, then the main form, then the whole message loop exits.
				//本方法在自己的线程上运行，每个窗体要在它自己的界面线程上关闭，主窗体要等对话框的模式循环结束后再关闭
				this.Invoke(new MethodInvoker(this.Close));
				// The handle is destroyed once the modal loop has closed the dialog, so polling it
				// makes the main form close only after ShowDialog has returned.
				while (this.IsHandleCreated)
				{
					Thread.Sleep(10);
				}
				if (mMainForm != null)
				{
					mMainForm.Invoke(new MethodInvoker(mMainForm.Close));
				}
				Application.Exit();
			}
			else
			{
				// When the user declines, the dialog is set to the same finished state as
				// ActivationCompleted, on the UI thread.
				this.Invoke(new MethodInvoker(delegate
				{
					DisplayProcessInfo("重新启动程序...");
					this.btnScan.Enabled = false;
					this.btnUpdate.Enabled = false;
					this.btnClose.Text = "关 闭(&C)";
					this.btnClose.Focus();
				}));
			}
		}
		#endregion
	}
}
