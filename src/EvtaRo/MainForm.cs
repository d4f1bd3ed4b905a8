/*
 * Runs a small borderless, topmost window with a marquee progress bar while the browser start
 * service launches on the given port. On load it makes sure an account code is stored in the
 * environment, prompting through AccountCodeDialog on a separate STA thread when none is set.
 * After a successful start it hides itself, and on any failure it exits the process with -1.
 * SelectFilesOrFolder lets other code open file or folder pickers; it marshals onto this form's
 * thread, runs each picker on its own STA thread and blocks until the picker closes.
 */
using EvtaRo.Helpers;
using EvtaRo.Services;
using Microsoft.Extensions.Logging;
using System.Windows.Forms;

namespace EvtaRo
{
	public class MainForm : Form
	{
		private readonly IStartChromeService _startChromeService;
		private readonly IHostApiService _hostApiService;
		private readonly IEnvironmentHelper _environmentHelper;
		private readonly ILogger<MainForm> _logger;

		private int _serverPort;
		/// <summary>
		/// The trailing spaces separate this text from the user name that the constructor appends.
		/// </summary>
		private const string MainFormText = "Fennotra Browser v20           ";

		private System.ComponentModel.IContainer components;
		private ProgressBar progressBar1;
		private Label lbPort;
		private PictureBox pictureBox1;
		private Panel panel1;

		public nint GetWindowHandle()
		{
			return Handle;
		}

		public MainForm(
			IStartChromeService startChromeService,
			IHostApiService hostApiService,
			IEnvironmentHelper environmentHelper,
			ILogger<MainForm> logger,
			int port)
		{
			_startChromeService = startChromeService;
			_hostApiService = hostApiService;
			_environmentHelper = environmentHelper;
			_logger = logger;
			_serverPort = port;

			InitializeComponent();
			Text = MainFormText + Environment.UserName;
			// Stretches the panel over the whole form from the origin, replacing the designer's
			// position and size.
			panel1.Location = new Point(0, 0);
			panel1.Size = new Size(Width, Height);

			var jbDebug = Environment.GetEnvironmentVariable("JBDebug") ?? "";
			// Example: JBDebug set to "true" or "T" shows the port label in dark grey; when the
			// variable is unset or starts with anything else, the text takes the background colour
			// and cannot be seen.
			lbPort.ForeColor = jbDebug.StartsWith("t", StringComparison.InvariantCultureIgnoreCase) ? SystemColors.ControlDark : lbPort.BackColor;

		}

		private async void MainForm_Load(object sender, EventArgs e)
		{
			try
			{
				// Prompt for account code if not configured
				if (string.IsNullOrWhiteSpace(_environmentHelper.GetAccountCodeFromEnvironmentVariable()))
				{
					// Returns an empty string when the dialog is cancelled, which leads to the
					// exit branch.
					var accountCode = PromptAccountCode();
					if (!string.IsNullOrWhiteSpace(accountCode))
					{
						_environmentHelper.SetAccountCodeToUserEnvironmentVariable(accountCode);
					}
					else
					{
						MessageBox.Show("Cannot continue without a valid Fennotra Client ID.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
						Environment.Exit(-1);
					}
				}

				var started = await _startChromeService.StartChrome(_serverPort);

				if (!started)
				{
					// Exit ends the process at once with code -1, so Hide is never reached.
					Environment.Exit(-1);
				}

				// Always hide our form when chrome starts
				Hide();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex.Message);
				Environment.Exit(-1);
			}
		}

		private List<string> OpenFileDialog(string folderPath, string title, string win_filter, int filterIndex, bool multiselect)
		{
			List<string> file_list = new List<string>();

			// Shell dialogs need an STA thread. The temporary minimized, topmost owner keeps the
			// picker above other windows, and Join blocks until it closes, so file_list stays
			// empty on cancel.
			Thread thread = new Thread(() =>
			{
				using (OpenFileDialog fdlg = new OpenFileDialog())
				using (var owner = new Form() { TopMost = true, WindowState = FormWindowState.Minimized })
				{
					fdlg.InitialDirectory = folderPath;
					fdlg.Title = title;
					fdlg.Filter = win_filter;
					fdlg.FilterIndex = filterIndex;
					fdlg.RestoreDirectory = true;
					fdlg.Multiselect = multiselect;

					if (fdlg.ShowDialog(owner) == DialogResult.OK)
					{
						file_list.AddRange(fdlg.FileNames);
					}
				}
			});

			thread.SetApartmentState(ApartmentState.STA); // Set the thread to STA
			thread.Start();
			thread.Join(); // Wait for the thread to end

			return file_list;
		}

		private string PromptAccountCode()
		{
			string accountCode = string.Empty;
			Thread thread = new Thread(() =>
			{
				using (var dialog = new AccountCodeDialog(_hostApiService, _logger))
				{
					if (dialog.ShowDialog() == DialogResult.OK)
					{
						accountCode = dialog.ClientID;
					}
				}
			});
			thread.SetApartmentState(ApartmentState.STA); // Set the thread to STA
			thread.Start();
			// Instead of a plain Join, this pumps the calling thread's messages and waits up to 16
			// ms per pass, so the main form keeps responding while the dialog thread runs.
			while (thread.IsAlive) { Application.DoEvents(); thread.Join(16); } // Wait for the thread to end
			return accountCode;
		}

		private string OpenFolderDialog(string folderPath, string title)
		{
			var folder = string.Empty;
			Thread thread = new Thread(() =>
			{
				using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
				using (var owner = new Form() { TopMost = true, WindowState = FormWindowState.Minimized })
				{
					folderBrowserDialog.SelectedPath = folderPath;
					folderBrowserDialog.ShowNewFolderButton = true;
					folderBrowserDialog.Description = title;

					if (folderBrowserDialog.ShowDialog(owner) == DialogResult.OK)
					{
						folder = folderBrowserDialog.SelectedPath;
					}
				}
			});
			thread.SetApartmentState(ApartmentState.STA); // Set the thread to STA
			thread.Start();
			thread.Join(); // Wait for the thread to end
			return folder;
		}

		/// <summary>
		/// Invoke runs the lambda on the form's thread and blocks until it finishes, so file_list
		/// is complete on return. "files" allows several files and "folder" yields one entry, an
		/// empty string if cancelled. Any other value picks a single file, and the form is hidden
		/// again even if a picker throws.
		/// </summary>
		public string[] SelectFilesOrFolder(string operation, string title, string folderPath, string win_filter, int filterIndex)
		{
			List<string> file_list = new List<string>();
			Invoke(new Action(() =>
			{
				try
				{
					if (operation == "files")
					{
						file_list.AddRange(OpenFileDialog(folderPath, title, win_filter, filterIndex, true));
					}
					else if (operation == "folder")
					{
						file_list.Add(OpenFolderDialog(folderPath, title));
					}
					else
					{
						file_list.AddRange(OpenFileDialog(folderPath, title, win_filter, filterIndex, false));
					}
				}
				finally
				{
					Hide();
				}

			}));

			return file_list.ToArray();

		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout; the Text set here is replaced in the constructor, and the Load handler
		/// that starts the browser is wired here.
		/// </summary>
		private void InitializeComponent()
		{
			var resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			progressBar1 = new ProgressBar();
			lbPort = new Label();
			pictureBox1 = new PictureBox();
			panel1 = new Panel();
			((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
			SuspendLayout();
			// 
			// progressBar1
			// 
			progressBar1.Location = new Point(50, 25);
			progressBar1.Margin = new Padding(0);
			progressBar1.Name = "progressBar1";
			progressBar1.Size = new Size(337, 24);
			progressBar1.Style = ProgressBarStyle.Marquee;
			progressBar1.TabIndex = 0;
			// 
			// lbPort
			// 
			lbPort.AutoSize = true;
			lbPort.Font = new Font("Microsoft Sans Serif", 7.8F, FontStyle.Regular, GraphicsUnit.Point, 0);
			lbPort.ForeColor = SystemColors.ControlDark;
			lbPort.Location = new Point(28, 4);
			lbPort.Margin = new Padding(0);
			lbPort.Name = "lbPort";
			lbPort.Size = new Size(84, 17);
			lbPort.TabIndex = 1;
			lbPort.Text = "                 0";
			// 
			// pictureBox1
			// 
			pictureBox1.BackgroundImage = (Image)resources.GetObject("pictureBox1.BackgroundImage");
			pictureBox1.BackgroundImageLayout = ImageLayout.Stretch;
			pictureBox1.Location = new Point(10, 25);
			pictureBox1.Margin = new Padding(0);
			pictureBox1.Name = "pictureBox1";
			pictureBox1.Size = new Size(24, 24);
			pictureBox1.TabIndex = 2;
			pictureBox1.TabStop = false;
			// 
			// panel1
			// 
			panel1.BackColor = Color.Transparent;
			panel1.BorderStyle = BorderStyle.FixedSingle;
			panel1.Location = new Point(200, 0);
			panel1.Margin = new Padding(0);
			panel1.Name = "panel1";
			panel1.Size = new Size(30, 30);
			panel1.TabIndex = 1;
			// 
			// MainForm
			// 
			AutoScaleDimensions = new SizeF(8F, 16F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(412, 73);
			ControlBox = false;
			Controls.Add(pictureBox1);
			Controls.Add(lbPort);
			Controls.Add(progressBar1);
			Controls.Add(panel1);
			FormBorderStyle = FormBorderStyle.None;
			Icon = (Icon)resources.GetObject("$this.Icon");
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "MainForm";
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "JBrowser";
			TopMost = true;
			Load += MainForm_Load;
			((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
