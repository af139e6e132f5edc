using System;
using System.Linq;
using System.Windows.Forms;
using Privobex.Installer;
using Privobex.ProGet.Setup;

// Opens the setup form as its host would, then, once it is shown, writes each panel's title and
// controls while it accepts the agreement, keeps the license key empty, types a target directory
// and a connection string, and presses Next; after the last panel it writes what the form hands on.
internal static class Program
{
    [STAThread]
    private static int Main()
    {
        var form = new ProGetInstallerForm();
        form.Shown += (s, e) => form.BeginInvoke(new Action(() => Step(form)));
        Application.Run(form);

        Console.WriteLine("result: " + form.DialogResult);
        foreach (var property in Installation.GetMsiProperties(form.Settings))
            Console.WriteLine("msi: " + property);
        Console.Write(form.Settings);
        return form.DialogResult == DialogResult.OK ? 0 : 1;
    }

    private static void Step(InstallerForm form)
    {
        try
        {
            Dump(form);
            Console.WriteLine("next enabled: " + form.NextButton.Enabled);
            ((CheckBox)Find(form, "chkAccept")).Checked = true;
            Next(form);
            Dump(form);
            Next(form);
            Dump(form);
            Find(form, "fpTarget").Text = "   ";
            Console.WriteLine("next enabled: " + form.NextButton.Enabled);
            Find(form, "fpTarget").Text = "/opt/proget";
            Next(form);
            Dump(form);
            Find(form, "txtConnectionString").Text = "Data Source=db1\\SQL2022; User ID=proget; Password=secret";
            Next(form);
        }
        catch (Exception ex)
        {
            Console.WriteLine("error: " + ex);
            form.Close();
        }
    }

    private static void Next(InstallerForm form)
    {
        Console.WriteLine("next enabled: " + form.NextButton.Enabled);
        form.NextButton.PerformClick();
    }

    private static Control Find(InstallerForm form, string name) => form.CurrentPanel.Controls.Find(name, true).Single();

    private static void Dump(InstallerForm form)
    {
        Console.WriteLine("panel: " + form.CurrentPanel.GetType().Name + " \"" + form.CurrentPanel.Title + "\"");
        foreach (Control control in form.CurrentPanel.Controls)
            Console.WriteLine("  " + control.GetType().Name + " " + control.Name + " \"" + control.Text + "\"");
    }
}
