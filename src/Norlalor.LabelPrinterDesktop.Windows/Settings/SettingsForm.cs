using Norlalor.LabelPrinterDesktop.Core.Settings;
using Norlalor.LabelPrinterDesktop.Windows.Common;

namespace Norlalor.LabelPrinterDesktop.Windows.Settings;

/// <summary>
/// The settings window: one row per label type with its size, the printer chosen for it and a test
/// label button, and a logout button. Shown and Activated are the Form's own events. The
/// interactor calls it from background threads too, so every call runs on the UI thread.
/// </summary>
public class SettingsForm : Form, ISettingsView
{
    private static readonly PrinterSettingsComparer PrinterSettingsComparer = new();

    private string[] _connectedPrinters = [];
    private PrinterSettings[] _printers = [];

    private TableLayoutPanel printersTable = null!;
    private Label errorLabel = null!;
    private Button logoutButton = null!;

    public event EventHandler<TestLabelRequestedEventArgs> TestLabelRequested = delegate { };

    public event EventHandler LogoutRequested = delegate { };

    public event EventHandler<PrinterChangedEventArgs> PrinterChanged = delegate { };

    public SettingsForm()
    {
        InitializeComponent();
        // Made here, so calls from other threads are marshalled even before the window is first
        // shown: the settings window is always created on the UI thread (start, tray menu,
        // activation message).
        CreateHandle();
    }

    /// <summary>
    /// Called on every activation; the rows are rebuilt only when the list has changed, so an
    /// open drop-down is not replaced under the user.
    /// </summary>
    public void SetConnectedPrinters(IEnumerable<string> printerNames)
    {
        var names = printerNames.ToArray();
        this.PerformOnUIThreadUnlessDisposed(() =>
        {
            errorLabel.Text = string.Empty;
            if (!names.SequenceEqual(_connectedPrinters))
            {
                _connectedPrinters = names;
                ShowPrinters();
            }
        });
    }

    public void SetPrinters(PrinterSettings[] printers)
    {
        var sorted = printers.OrderBy(x => x, PrinterSettingsComparer).ToArray();
        this.PerformOnUIThreadUnlessDisposed(() =>
        {
            _printers = sorted;
            ShowPrinters();
        });
    }

    public void DisplayPrinterRefreshError()
    {
        this.PerformOnUIThreadUnlessDisposed(() => errorLabel.Text = "The list of connected printers could not be read.");
    }

    private void ShowPrinters()
    {
        printersTable.SuspendLayout();
        var oldControls = printersTable.Controls.Cast<Control>().ToArray();
        printersTable.Controls.Clear();
        foreach (var control in oldControls)
        {
            control.Dispose();
        }

        printersTable.RowStyles.Clear();
        // One row per printer at its own height; a last empty row takes the remaining space.
        printersTable.RowCount = _printers.Length + 1;
        for (var row = 0; row < _printers.Length; row++)
        {
            printersTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            AddPrinterRow(_printers[row], row);
        }

        printersTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        printersTable.ResumeLayout();
    }

    private void AddPrinterRow(PrinterSettings printer, int row)
    {
        // Updated on each choice, so a test label goes to the printer now shown in the row.
        var current = printer;

        var nameLabel = new Label { Text = printer.DisplayName, AutoSize = true, Anchor = AnchorStyles.Left };
        var sizeLabel = new Label { Text = $"{printer.LabelWidth} x {printer.LabelHeight} mm", AutoSize = true, Anchor = AnchorStyles.Left };
        var printerComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, Anchor = AnchorStyles.Left };
        var testLabelButton = new Button { Text = "Test label", AutoSize = true, Anchor = AnchorStyles.Left };

        // A stored printer that is not connected now stays visible as the row's choice.
        var printerNames = string.IsNullOrEmpty(printer.PrinterName) || _connectedPrinters.Contains(printer.PrinterName)
            ? _connectedPrinters
            : _connectedPrinters.Append(printer.PrinterName).ToArray();
        printerComboBox.Items.AddRange(printerNames.Cast<object>().ToArray());
        printerComboBox.SelectedItem = printer.PrinterName;
        // Subscribed after the selection is set, so only the user's choices are reported.
        printerComboBox.SelectedIndexChanged += (_, _) =>
        {
            var selectedPrinterName = printerComboBox.SelectedItem as string ?? string.Empty;
            PrinterChanged(this, new PrinterChangedEventArgs(current, selectedPrinterName));
            current = current with { PrinterName = selectedPrinterName };
        };
        testLabelButton.Click += (_, _) => TestLabelRequested(this, new TestLabelRequestedEventArgs(current));

        printersTable.Controls.Add(nameLabel, 0, row);
        printersTable.Controls.Add(sizeLabel, 1, row);
        printersTable.Controls.Add(printerComboBox, 2, row);
        printersTable.Controls.Add(testLabelButton, 3, row);
    }

    private void HandleLogoutButtonClick(object? sender, EventArgs e)
    {
        LogoutRequested(this, EventArgs.Empty);
    }

    private void InitializeComponent()
    {
        printersTable = new TableLayoutPanel();
        errorLabel = new Label();
        logoutButton = new Button();
        SuspendLayout();
        // 
        // printersTable
        // 
        printersTable.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        printersTable.AutoScroll = true;
        printersTable.ColumnCount = 4;
        printersTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        printersTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        printersTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        printersTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        printersTable.Location = new Point(12, 12);
        printersTable.Name = "printersTable";
        printersTable.Size = new Size(600, 200);
        printersTable.TabIndex = 0;
        // 
        // errorLabel
        // 
        errorLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        errorLabel.ForeColor = Color.Red;
        errorLabel.Location = new Point(12, 222);
        errorLabel.Name = "errorLabel";
        errorLabel.Size = new Size(480, 23);
        errorLabel.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // logoutButton
        // 
        logoutButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        logoutButton.Location = new Point(512, 222);
        logoutButton.Name = "logoutButton";
        logoutButton.Size = new Size(100, 23);
        logoutButton.TabIndex = 1;
        logoutButton.Text = "Logout";
        logoutButton.Click += HandleLogoutButtonClick;
        // 
        // SettingsForm
        // 
        ClientSize = new Size(624, 257);
        Controls.Add(printersTable);
        Controls.Add(errorLabel);
        Controls.Add(logoutButton);
        MinimumSize = new Size(500, 200);
        Name = "SettingsForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Label printer settings";
        ResumeLayout(false);
    }
}
