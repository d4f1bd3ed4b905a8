/*
 * Shows a modal, fixed-size form that asks for a client ID and closes with OK only after the host
 * service accepts it. The constructor builds every control and nests the title, text box and
 * button row in one table on a private form. CommonDialog.ShowDialog reaches RunDialog, which
 * shows that form. The submit handler upper-cases the text and awaits GetWebserverInfo, then
 * either sets the form's DialogResult to OK or shows the error label and waits for another try.
 * Cancel closes the form with Cancel, and disposing the dialog disposes the form.
 */
using EvtaRo.Services;
using Microsoft.Extensions.Logging;
using System.Windows.Forms;

namespace EvtaRo
{
	/// <summary>
	/// Dialog to prompt for an account code and validate it against the host.
	/// </summary>
	public class AccountCodeDialog : CommonDialog
	{
		/// <summary>
		/// Validates each submitted code; the logger only records exceptions thrown during that
		/// check.
		/// </summary>
		private readonly IHostApiService _hostApiService;
		private readonly ILogger<MainForm> _logger;

		private readonly Label _titleLabel;
		private readonly TextBox _textBox;
		private readonly Button _submitButton;
		private readonly Button _cancelButton;

		private Label errorLabel;
		private Form dialogForm;
		private TableLayoutPanel mainTableLayoutPanel;
		private TableLayoutPanel buttonTableLayoutPanel;

		/// <summary>
		/// Set to the upper-cased text on every submit, before validation, so after a failed try it
		/// holds the rejected code; read it only after ShowDialog returned OK.
		/// </summary>
		public string ClientID { get; private set; }

		public AccountCodeDialog(IHostApiService hostApiService, ILogger<MainForm> logger)
		{
			_hostApiService = hostApiService;
			_logger = logger;

			_titleLabel = new Label();
			_textBox = new TextBox();
			_submitButton = new Button();
			_cancelButton = new Button();

            errorLabel = new Label();


            mainTableLayoutPanel = new TableLayoutPanel();
            buttonTableLayoutPanel = new TableLayoutPanel();

            #region _textBox

            _textBox.Width = 395;
			_textBox.Font = new Font(_textBox.Font.FontFamily,8);
            // Each control's height is one measured line of "A" in its own font plus fixed
            // padding, so heights follow the chosen font size instead of fixed pixels.
            _textBox.Height = TextRenderer.MeasureText("A", _textBox.Font).Height + 15;

            #endregion

            #region _titleLabel

            _titleLabel.Width = 400;
            _titleLabel.Font = new Font(_titleLabel.Font.FontFamily,12);
            _titleLabel.Height = TextRenderer.MeasureText("A", _titleLabel.Font).Height + 15;
            _titleLabel.Text = "Please enter your Fennotra Client ID";

            #endregion

            #region _submitButton

            _submitButton.Text = "OK";
            _submitButton.Font = new Font(_submitButton.Font.FontFamily, 8);
            _submitButton.Height = TextRenderer.MeasureText("A", _submitButton.Font).Height + 4;
            _submitButton.FlatStyle = FlatStyle.Flat;
            _submitButton.FlatAppearance.BorderSize = 0;
            _submitButton.BackColor = Color.FromArgb(0, 62, 128);
            _submitButton.ForeColor = Color.White;
            _submitButton.AutoSize = true;
            // The async lambda lets the click return to the message loop while the host call runs;
            // SubmitButton_Click catches its own exceptions.
            _submitButton.Click += async (sender, e) => await SubmitButton_Click(sender, e);

            #endregion

            #region _cancelButton

            _cancelButton.Text = "Cancel";
            _cancelButton.FlatStyle = FlatStyle.Flat;
            _cancelButton.Font = new Font(_cancelButton.Font.FontFamily, 8);
            _cancelButton.Height = TextRenderer.MeasureText("A", _cancelButton.Font).Height + 4;
			_cancelButton.FlatAppearance.BorderSize = 0;
            _cancelButton.BackColor = Color.FromArgb(255, 199, 21);
            _cancelButton.ForeColor = Color.FromArgb(0, 62, 128) ;
			_cancelButton.AutoSize = true;
			_cancelButton.Click += CancelButton_Click;

            #endregion

            #region errorLabel

            errorLabel.Text = "Client ID is not valid";
            errorLabel.Font = new Font(errorLabel.Font.FontFamily, 10,FontStyle.Bold);
            errorLabel.Height = TextRenderer.MeasureText("A", errorLabel.Font).Height + 4;
            errorLabel.ForeColor = Color.Red;
            errorLabel.AutoSize = true;
            // Starts hidden; every submit and Reset hide it again before a new outcome is known.
            errorLabel.Visible = false;
            errorLabel.Anchor = AnchorStyles.Left;

            #endregion

            #region buttonTableLayoutPanel

            buttonTableLayoutPanel.ColumnCount = 2;
            buttonTableLayoutPanel.RowCount = 1;
            // Column 0 takes all leftover width so the error text sits at the left, and column 1
            // sizes itself to fit the buttons.
            buttonTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));
            buttonTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            buttonTableLayoutPanel.Controls.Add(errorLabel, 0, 0);
            buttonTableLayoutPanel.SetCellPosition(errorLabel, new TableLayoutPanelCellPosition(0, 0));
            buttonTableLayoutPanel.SetRowSpan(errorLabel, 1);
            errorLabel.Anchor = AnchorStyles.Left;

            var controlContainer = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false
            };
            // In a right-to-left flow the first control added sits at the far right, so Cancel
            // ends up to the right of OK.
            controlContainer.Controls.Add(_cancelButton);
            controlContainer.Controls.Add(_submitButton);

            buttonTableLayoutPanel.Controls.Add(controlContainer,1,0);
            buttonTableLayoutPanel.Dock = DockStyle.Fill;
            buttonTableLayoutPanel.AutoSize = true;
            buttonTableLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttonTableLayoutPanel.Anchor =  AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            #endregion

            #region mainTableLayoutPanel

            mainTableLayoutPanel.ColumnCount = 1;
            mainTableLayoutPanel.RowCount = 3;
            mainTableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            mainTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainTableLayoutPanel.Controls.Add(_titleLabel, 0, 0);
            mainTableLayoutPanel.Controls.Add(_textBox, 0, 1);
            mainTableLayoutPanel.Controls.Add(buttonTableLayoutPanel,0, 2);
            mainTableLayoutPanel.Dock = DockStyle.Fill;
            mainTableLayoutPanel.AutoSize = true;
            mainTableLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            #endregion

            #region dialogForm
            dialogForm = new Form();

            dialogForm.FormBorderStyle = FormBorderStyle.FixedDialog;
			dialogForm.Controls.Add(mainTableLayoutPanel);
			// With no control box, the form closes only through a successful submit or through
			// Cancel, by button or Esc.
			dialogForm.ControlBox = false;
			dialogForm.ShowInTaskbar = false;
			// Enter runs the same async validation as clicking OK, and Esc performs the Cancel
			// click.
			dialogForm.AcceptButton = _submitButton;
			dialogForm.CancelButton = _cancelButton;
            dialogForm.TopMost = true;
            dialogForm.StartPosition = FormStartPosition.CenterScreen;
            dialogForm.AutoSize = true;
            dialogForm.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			dialogForm.MinimumSize = new Size(400, 120);
			#endregion
		}

		/// <summary>
		/// Example: "ab12" is stored and sent as "AB12". On a non-null, valid result, setting
		/// DialogResult on the modal form closes it and ShowDialog returns OK. A null or invalid
		/// result, or a thrown exception, leaves the form open with the error label shown.
		/// </summary>
		private async Task SubmitButton_Click(object sender, EventArgs e)
		{
			try
			{
				errorLabel.Visible = false;

				ClientID = _textBox.Text.ToUpperInvariant();

				var info = await _hostApiService.GetWebserverInfo(ClientID);
				if (info != null && info.IsValid)
				{
					// success: close dialog with OK
					dialogForm.DialogResult = DialogResult.OK;
					return;
				}

				errorLabel.Visible = true;
				// keep dialog open so user can try again or cancel
			}
			catch (Exception ex)
			{
				_logger.LogError("Account dialog submit error: " + ex.Message);
				errorLabel.Visible = true;
			}
		}

		private void CancelButton_Click(object sender, EventArgs e)
		{
			// A Cancel result makes RunDialog return false, so the caller sees Cancel and ignores
			// ClientID.
			dialogForm.DialogResult = DialogResult.Cancel;
			dialogForm.Close();
		}

		public override void Reset()
		{
			_textBox.Text = string.Empty;
			errorLabel.Visible = false;
		}

		/// <summary>
		/// Disposing the form also disposes the controls placed inside it, including those held in
		/// the readonly fields.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				dialogForm.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The owner handle is not used; the form is shown modally on the calling thread, and
		/// CommonDialog turns true into OK and false into Cancel.
		/// </summary>
		protected override bool RunDialog(IntPtr hwndOwner)
		{
			return dialogForm.ShowDialog() == DialogResult.OK;
		}
    }
}
