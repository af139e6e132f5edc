using System.Diagnostics;

namespace Privobex.ProGet.Setup.Tests;

/// <summary>
/// The setup wizard's Windows Forms form runs under Mono on a virtual X display (Debian's
/// mono-runtime, libmono-system-windows-forms4.0-cil and xvfb; .ci/run installs them). The probe
/// program opens it as the installer host would and steps through its panels.
/// </summary>
public sealed class SetupFormTests
{
    [Fact]
    public void FormOpensOnTheAgreementStepsThroughThePanelsAndHandsOnTheSettings()
    {
        var output = RunProbe();

        // A fresh install (no MSI product, no registered install root) starts on the agreement,
        // whose Next waits for the acceptance.
        Assert.StartsWith(
            "panel: Eula \"License Agreement\"\n  Label lblEula \"ProGet is licensed under its license agreement.\"\n  CheckBox chkAccept \"I accept the terms of the license agreement\"\nnext enabled: False\nnext enabled: True\n",
            output);
        // The target directory panel: a blank path blocks the step, a path is committed as typed.
        Assert.Contains("panel: TargetDirectory \"Installation Directories\"\n  FolderPicker fpTarget \"\"\n  Label label3 \"ProGet will be installed to this location:\"\n  Label label2 \"Target Directory\"\nnext enabled: False\nnext enabled: True\n", output);
        // The database panel starts from the default connection string; SQL Server discovery finds
        // no instance under Mono and does not end the process.
        Assert.Contains("  TextBox txtConnectionString \"Data Source=localhost; Integrated Security=true\"\n", output);
        Assert.Contains("result: OK\nmsi: DBCONNSTRING=\"Data Source=db1\\SQL2022;Initial Catalog=ProGet;User ID=proget;Password=secret\"\nmsi: INTEGRATEDSERVER=\"True\"\n", output);
        Assert.Contains("InstallRootPath = /opt/proget\n", output);
        Assert.Contains("DbConnectionStringNoCatalog = Data Source=db1\\SQL2022;User ID=proget;Password=XXXXX\n", output);
    }

    private static string RunProbe()
    {
        var baseDirectory = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var probe = Path.GetFullPath(Path.Combine(baseDirectory.FullName, "../../../../Privobex.ProGet.Setup.Probe/bin", baseDirectory.Parent!.Name, "net48/Privobex.ProGet.Setup.Probe.exe"));
        Assert.True(File.Exists("/usr/bin/mono") && File.Exists("/usr/bin/Xvfb"), "Mono and Xvfb are needed: apt-get install mono-runtime libmono-system-windows-forms4.0-cil libmono-system-data4.0-cil xvfb");

        // Xvfb picks a free display itself and writes its number.
        using var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { RedirectStandardOutput = true, RedirectStandardError = true })!;
        try
        {
            var display = xvfb.StandardOutput.ReadLine();
            if (display == null)
                Assert.Fail("Xvfb did not start: " + xvfb.StandardError.ReadToEnd());
            var start = new ProcessStartInfo("mono", $"\"{probe}\"") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["DISPLAY"] = ":" + display;
            using var mono = Process.Start(start)!;
            var error = mono.StandardError.ReadToEndAsync();
            var output = mono.StandardOutput.ReadToEnd();
            Assert.True(mono.WaitForExit(120_000), "The probe did not finish.");
            Assert.True(mono.ExitCode == 0, output + error.Result);
            return output;
        }
        finally
        {
            xvfb.Kill();
        }
    }
}
