/*
 * Notice form with one label; its text and layout, like the form's own, come from resources. With
 * no control box, the title bar gives the user no way to close it.
 */
using System.ComponentModel;

namespace Norlalor.LabelPrinterDesktop.Windows.Update;
public class UpdateNotificationForm : Form
{
    private IContainer? components = null;
    private Label updateLabel;

    public UpdateNotificationForm()
    {
        InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        ComponentResourceManager resources = new ComponentResourceManager(typeof(UpdateNotificationForm));
        updateLabel = new Label();
        SuspendLayout();
        // 
        // updateLabel
        // 
        resources.ApplyResources(updateLabel, "updateLabel");
        updateLabel.Name = "updateLabel";
        // 
        // UpdateNotificationForm
        // 
        resources.ApplyResources(this, "$this");
        ControlBox = false;
        Controls.Add(updateLabel);
        Name = "UpdateNotificationForm";
        MaximizeBox = false;
        MinimizeBox = false;
        ResumeLayout(false);
    }
}
