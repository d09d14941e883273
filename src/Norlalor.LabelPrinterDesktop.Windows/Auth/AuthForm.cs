using Norlalor.LabelPrinterDesktop.Core.Auth;
using Norlalor.LabelPrinterDesktop.Infrastructure.Configuration;
using Norlalor.LabelPrinterDesktop.Windows.Common;

namespace Norlalor.LabelPrinterDesktop.Windows.Auth;

/// <summary>
/// Sign-in (device pairing) dialog: the server choice, the code to enter on the server and the
/// error text. The presenter calls it from the polling task's thread as well as from the UI thread:
/// once the window exists each call runs on its thread; before that (the dialog is shown later, from
/// the settings window's message loop) a call only stores the values, which the window shows when it
/// is created. The window is not made in the constructor: the activator can be called on a worker
/// thread when the token is removed, and a window belongs to the thread that makes it.
/// </summary>
public class AuthForm : Form, IAuthView
{
    private Label serverLabel = null!;
    private ComboBox serverComboBox = null!;
    private Label pinCodeCaptionLabel = null!;
    private Label pinCodeLabel = null!;
    private Label errorLabel = null!;

    public event EventHandler ServerSelected = delegate { };

    public AuthForm()
    {
        InitializeComponent();
    }

    public string PinCode
    {
        set => this.PerformOnUIThreadUnlessDisposed(() => pinCodeLabel.Text = value);
    }

    public string Error
    {
        set => this.PerformOnUIThreadUnlessDisposed(() => errorLabel.Text = value);
    }

    public int SelectedServerIndex
    {
        set => this.PerformOnUIThreadUnlessDisposed(() => serverComboBox.SelectedIndex = value);
    }

    public object? SelectedServer => (serverComboBox.SelectedItem as ComboBoxItem<ServerConfig>)?.Value;

    public void SetServers(ServerConfig[] servers) => this.PerformOnUIThreadUnlessDisposed(() =>
    {
        serverComboBox.Items.Clear();
        serverComboBox.Items.AddRange(servers.Select(x => (object)new ComboBoxItem<ServerConfig>(x.Name, x)).ToArray());
    });

    public void Complete() => this.SafeClose();

    private void HandleServerComboBoxSelectedIndexChanged(object? sender, EventArgs e)
    {
        ServerSelected(this, EventArgs.Empty);
    }

    private void InitializeComponent()
    {
        serverLabel = new Label();
        serverComboBox = new ComboBox();
        pinCodeCaptionLabel = new Label();
        pinCodeLabel = new Label();
        errorLabel = new Label();
        SuspendLayout();
        // 
        // serverLabel
        // 
        serverLabel.AutoSize = true;
        serverLabel.Location = new Point(12, 15);
        serverLabel.Name = "serverLabel";
        serverLabel.Text = "Server:";
        // 
        // serverComboBox
        // 
        serverComboBox.DisplayMember = nameof(ComboBoxItem<ServerConfig>.Display);
        serverComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        serverComboBox.Location = new Point(110, 12);
        serverComboBox.Name = "serverComboBox";
        serverComboBox.Size = new Size(258, 21);
        serverComboBox.TabIndex = 0;
        serverComboBox.SelectedIndexChanged += HandleServerComboBoxSelectedIndexChanged;
        // 
        // pinCodeCaptionLabel
        // 
        pinCodeCaptionLabel.AutoSize = true;
        pinCodeCaptionLabel.Location = new Point(12, 58);
        pinCodeCaptionLabel.Name = "pinCodeCaptionLabel";
        pinCodeCaptionLabel.Text = "Device code:";
        // 
        // pinCodeLabel
        // 
        pinCodeLabel.Font = new Font(FontFamily.GenericMonospace, 24F, FontStyle.Bold);
        pinCodeLabel.Location = new Point(110, 45);
        pinCodeLabel.Name = "pinCodeLabel";
        pinCodeLabel.Size = new Size(258, 45);
        pinCodeLabel.Text = "----";
        pinCodeLabel.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // errorLabel
        // 
        errorLabel.ForeColor = Color.Red;
        errorLabel.Location = new Point(12, 100);
        errorLabel.Name = "errorLabel";
        errorLabel.Size = new Size(356, 40);
        // 
        // AuthForm
        // 
        ClientSize = new Size(380, 150);
        Controls.Add(serverLabel);
        Controls.Add(serverComboBox);
        Controls.Add(pinCodeCaptionLabel);
        Controls.Add(pinCodeLabel);
        Controls.Add(errorLabel);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "AuthForm";
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Sign in";
        ResumeLayout(false);
        PerformLayout();
    }
}
