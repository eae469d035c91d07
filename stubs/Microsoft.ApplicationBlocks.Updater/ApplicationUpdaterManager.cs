// 替代品：Microsoft Updater Application Block 的一个小型可工作替代实现，只含自动更新对话框用到的公共成员。
// 设置取自宿主程序配置文件的 appSettings：UpdaterManifestUrl 是更新服务器上清单的网址，
// UpdaterApplicationFolder 是应用更新的文件夹（默认为程序所在的文件夹）。
// 服务器上的清单格式：<manifests><manifest id="编号"><file>文件名</file>...</manifest>...</manifests>，
// 每个文件从清单网址旁的“编号/文件名”下载。
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;

namespace Microsoft.ApplicationBlocks.Updater
{
	public delegate void DownloadStartedEventHandler(object sender, DownloadStartedEventArgs e);
	public delegate void DownloadProgressEventHandler(object sender, DownloadProgressEventArgs e);
	public delegate void DownloadCompletedEventHandler(object sender, ManifestEventArgs e);
	public delegate void DownloadErrorEventHandler(object sender, ManifestErrorEventArgs e);
	public delegate void ActivationInitializingEventHandler(object sender, ManifestEventArgs e);
	public delegate void ActivationStartedEventHandler(object sender, ManifestEventArgs e);
	public delegate void ActivationInitializationAbortedEventHandler(object sender, ManifestEventArgs e);
	public delegate void ActivationErrorEventHandler(object sender, ManifestErrorEventArgs e);
	public delegate void ActivationCompletedEventHandler(object sender, ActivationCompleteEventArgs e);

	//一个更新清单：编号和它包含的文件
	public class Manifest
	{
		//清单编号，也是它的文件在服务器上所在的文件夹
		internal string mId;
		//是否已取消下载
		internal bool mCancelled = false;
		private ArrayList mFiles = new ArrayList();
		private bool mApply = false;

		public ArrayList Files
		{
			get
			{
				return mFiles;
			}
		}

		public bool Apply
		{
			get
			{
				return mApply;
			}
			set
			{
				mApply = value;
			}
		}
	}

	public class DownloadStartedEventArgs : EventArgs
	{
	}

	/// <summary>
	/// This stub's progress arguments carry no data, unlike the Updater Application Block, whose
	/// progress arguments report bytes and files transferred.
	/// </summary>
	public class DownloadProgressEventArgs : EventArgs
	{
	}

	public class ManifestEventArgs : EventArgs
	{
		private Manifest mManifest;

		public ManifestEventArgs(Manifest manifest)
		{
			mManifest = manifest;
		}

		public Manifest Manifest
		{
			get
			{
				return mManifest;
			}
		}
	}

	public class ActivationCompleteEventArgs : ManifestEventArgs
	{
		public ActivationCompleteEventArgs(Manifest manifest) : base(manifest)
		{
		}
	}

	public class ManifestErrorEventArgs : ManifestEventArgs
	{
		private Exception mException;

		public ManifestErrorEventArgs(Manifest manifest, Exception exception) : base(manifest)
		{
			mException = exception;
		}

		public Exception Exception
		{
			get
			{
				return mException;
			}
		}
	}

	public class ApplicationUpdaterManager
	{
		//进程中唯一的更新程序
		private static ApplicationUpdaterManager mUpdater = null;
		//服务器上清单的网址
		private string mManifestUrl;
		//应用更新的文件夹
		private string mApplicationFolder;
		//下载的文件和已应用清单的记录所在的文件夹
		private string mUpdatesFolder;

		//没有订阅者时事件也可以触发
		public event DownloadStartedEventHandler DownloadStarted = delegate { };
		public event DownloadProgressEventHandler DownloadProgress = delegate { };
		public event DownloadCompletedEventHandler DownloadCompleted = delegate { };
		public event DownloadErrorEventHandler DownloadError = delegate { };
		public event ActivationInitializingEventHandler ActivationInitializing = delegate { };
		public event ActivationStartedEventHandler ActivationStarted = delegate { };
		public event ActivationInitializationAbortedEventHandler ActivationInitializationAborted = delegate { };
		public event ActivationErrorEventHandler ActivationError = delegate { };
		public event ActivationCompletedEventHandler ActivationCompleted = delegate { };

		private ApplicationUpdaterManager()
		{
			mManifestUrl = ConfigurationManager.AppSettings["UpdaterManifestUrl"];
			//相对路径从程序所在的文件夹算起，没有设置时就是程序所在的文件夹
			mApplicationFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "" + ConfigurationManager.AppSettings["UpdaterApplicationFolder"]);
			mUpdatesFolder = Path.Combine(mApplicationFolder, "Updates");
		}

		public static ApplicationUpdaterManager GetUpdater()
		{
			if (mUpdater == null)
			{
				mUpdater = new ApplicationUpdaterManager();
			}
			return mUpdater;
		}

		//下载服务器上的清单，返回其中尚未应用的清单
		public Manifest[] CheckForUpdates()
		{
			XmlDocument document = new XmlDocument();
			document.Load(mManifestUrl);
			string appliedRecord = Path.Combine(mUpdatesFolder, "applied.txt");
			string[] appliedIds = File.Exists(appliedRecord) ? File.ReadAllLines(appliedRecord) : new string[0];
			ArrayList manifests = new ArrayList();
			foreach (XmlElement element in document.SelectNodes("/manifests/manifest"))
			{
				Manifest manifest = new Manifest();
				manifest.mId = element.GetAttribute("id");
				if (Array.IndexOf(appliedIds, manifest.mId) >= 0) continue;
				foreach (XmlElement file in element.SelectNodes("file"))
				{
					manifest.Files.Add(file.InnerText);
				}
				manifests.Add(manifest);
			}
			return (Manifest[]) manifests.ToArray(typeof(Manifest));
		}

		//在自己的线程上下载清单的文件，立即返回
		public void BeginDownload(Manifest[] manifests)
		{
			foreach (Manifest manifest in manifests)
			{
				manifest.mCancelled = false;
			}
			Thread downloadThread = new Thread(new ParameterizedThreadStart(this.Download));
			downloadThread.IsBackground = true;
			downloadThread.Start(manifests);
		}

		private void Download(object manifestsToDownload)
		{
			DownloadStarted(this, new DownloadStartedEventArgs());
			WebClient client = new WebClient();
			foreach (Manifest manifest in (Manifest[]) manifestsToDownload)
			{
				try
				{
					string downloadFolder = Path.Combine(mUpdatesFolder, manifest.mId);
					foreach (string file in manifest.Files)
					{
						if (manifest.mCancelled) break;
						Directory.CreateDirectory(downloadFolder);
						client.DownloadFile(new Uri(new Uri(mManifestUrl), manifest.mId + "/" + file), Path.Combine(downloadFolder, file));
						//下载期间被取消的文件不报告进度
						if (!manifest.mCancelled)
						{
							DownloadProgress(this, new DownloadProgressEventArgs());
						}
					}
					//取消的清单丢弃已下载的文件
					if (manifest.mCancelled)
					{
						DeleteDownloadedFiles(manifest);
					}
					else
					{
						DownloadCompleted(this, new ManifestEventArgs(manifest));
					}
				}
				catch (Exception erro)
				{
					DownloadError(this, new ManifestErrorEventArgs(manifest, erro));
				}
			}
		}

		//停止清单的下载
		public void CancelDownload(Manifest manifest)
		{
			manifest.mCancelled = true;
		}

		//丢弃已下载而尚未应用的文件
		public void CancelPendingUpdates()
		{
			if (!Directory.Exists(mUpdatesFolder)) return;
			foreach (string downloadFolder in Directory.GetDirectories(mUpdatesFolder))
			{
				Directory.Delete(downloadFolder, true);
			}
		}

		private void DeleteDownloadedFiles(Manifest manifest)
		{
			string downloadFolder = Path.Combine(mUpdatesFolder, manifest.mId);
			if (Directory.Exists(downloadFolder))
			{
				Directory.Delete(downloadFolder, true);
			}
		}

		//把已下载的清单的文件复制到应用更新的文件夹，并记录清单已应用
		public void Activate(Manifest[] manifests)
		{
			foreach (Manifest manifest in manifests)
			{
				if (!manifest.Apply) continue;
				ActivationInitializing(this, new ManifestEventArgs(manifest));
				string downloadFolder = Path.Combine(mUpdatesFolder, manifest.mId);
				//下载的文件已不存在时（例如被取消后）无法应用
				if (!Directory.Exists(downloadFolder))
				{
					ActivationInitializationAborted(this, new ManifestEventArgs(manifest));
					continue;
				}
				ActivationStarted(this, new ManifestEventArgs(manifest));
				try
				{
					foreach (string file in manifest.Files)
					{
						File.Copy(Path.Combine(downloadFolder, file), Path.Combine(mApplicationFolder, file), true);
					}
					File.AppendAllText(Path.Combine(mUpdatesFolder, "applied.txt"), manifest.mId + Environment.NewLine);
					DeleteDownloadedFiles(manifest);
				}
				catch (Exception erro)
				{
					ActivationError(this, new ManifestErrorEventArgs(manifest, erro));
					continue;
				}
				ActivationCompleted(this, new ActivationCompleteEventArgs(manifest));
			}
		}
	}
}
