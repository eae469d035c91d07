// 示例：一个宿主程序，主窗体上的按钮检查服务器上是否有新版本，然后打开自动更新对话框
using System;
using System.Windows.Forms;

namespace Raltetec.Tools.AutoUpdate.Example
{
	public class MainForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button btnCheckUpdate;
		private System.Windows.Forms.Label lblVersion;

		public MainForm()
		{
			this.btnCheckUpdate = new System.Windows.Forms.Button();
			this.btnCheckUpdate.Location = new System.Drawing.Point(12, 12);
			this.btnCheckUpdate.Size = new System.Drawing.Size(120, 24);
			this.btnCheckUpdate.Text = "检查更新(&U)";
			this.btnCheckUpdate.Click += new System.EventHandler(this.btnCheckUpdate_Click);
			this.lblVersion = new System.Windows.Forms.Label();
			this.lblVersion.Location = new System.Drawing.Point(12, 48);
			this.lblVersion.Size = new System.Drawing.Size(360, 40);
			this.Controls.Add(this.btnCheckUpdate);
			this.Controls.Add(this.lblVersion);
			this.ClientSize = new System.Drawing.Size(384, 100);
			this.Text = "示例程序";
		}

		private void btnCheckUpdate_Click(object sender, System.EventArgs e)
		{
			// HaveNewVersion asks the server without opening any window. Whatever it returns or
			// throws, the same manager then opens the update dialog over this form, and the using
			// block disposes it once Update returns.
			using (ApplicationUpdateManager updateManager = new ApplicationUpdateManager())
			{
				//先不打开窗口检测是否有新版本
				try
				{
					this.lblVersion.Text = updateManager.HaveNewVersion() ? "服务器上有新版本。" : "当前版本是最新的。";
				}
				catch (System.Exception erro)
				{
					// A failed check only puts the exception's message in the label, and Update
					// below still runs.
					this.lblVersion.Text = erro.Message;
				}
				updateManager.Update(this, true);
			}
		}

		/// <summary>
		/// Windows Forms needs the main thread in a single-threaded apartment.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new MainForm());
		}
	}
}
