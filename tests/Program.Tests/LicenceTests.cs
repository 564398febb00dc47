using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class LicenceTests
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    private static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, Private).GetValue(owner);

    /// <summary>
    /// `Program.exe activate` under Xvfb, driven by a timer on the dialog's own thread: the saved key
    /// is checked quietly on load and refused, Copy puts the machine code on the clipboard, an empty
    /// key warns, a typed key is refused with the server's label while the dialog stays open, and
    /// Cancel ends it with the cancel result. MessageBox.Show is modal, so a second timer closes each
    /// box (Mono's MessageBoxForm) and records its caption and text.
    /// </summary>
    [Fact]
    public void ActivateVerbShowsTheDialogThatRefusesEveryKey()
    {
        LicenseClient client = LicenseClientFactory.edn("Program", string.Empty, null, 0, string.Empty);
        client.bjq.bts("SAVED-KEY");
        var boxes = new List<string>();
        var closer = new Timer { Interval = 50 };
        closer.Tick += (s, e) =>
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
            {
                FieldInfo text = open.GetType().GetField("msgbox_text", Private);
                if (text != null && open.Visible)
                {
                    boxes.Add(open.Text + "|" + text.GetValue(open));
                    open.Close();
                }
            }
        };
        ActivationForm form = null;
        string machineCode = null, clipboard = null, loadStatus = null, title = null;
        int boxesOnLoad = -1, closedCount = 0;
        bool openAfterRefusal = false;
        var steps = new List<string>();
        var driver = new Timer { Interval = 200 };
        driver.Tick += (s, e) =>
        {
            driver.Stop();
            try
            {
                form = (ActivationForm)Application.OpenForms[0];
                form.AddClosed(() => closedCount++);
                boxesOnLoad = boxes.Count;
                loadStatus = Field<Label>(form, "statusLabel").Text;
                steps.Add(Field<TextBox>(form, "keyTextBox").Text);
                title = form.Text;
                machineCode = Field<TextBox>(form, "machineCodeTextBox").Text;
                Field<Button>(form, "copyButton").PerformClick();
                clipboard = Clipboard.GetText();
                Field<TextBox>(form, "keyTextBox").Text = "  ";
                Field<Button>(form, "verifyButton").PerformClick();
                steps.Add(Field<Label>(form, "statusLabel").Text);
                Field<TextBox>(form, "keyTextBox").Text = "ABCD-1234";
                Field<Button>(form, "verifyButton").PerformClick();
                openAfterRefusal = form.Visible && !form.IsDisposed;
                steps.Add(client.bju());
            }
            finally
            {
                Field<Button>(form, "cancelButton").PerformClick();
            }
        };
        closer.Start();
        driver.Start();
        try
        {
            Assert.Equal(0, typeof(ActivationForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "activate" } }));
        }
        finally
        {
            closer.Dispose();
            driver.Dispose();
            client.bjq.bts(string.Empty);
        }

        Assert.Equal(0, boxesOnLoad);
        Assert.Equal(RuntimeProbe.zc(720532150), loadStatus);
        Assert.Equal(RuntimeProbe.zc(720530920) + AppVersion.GetVersionString() + RuntimeProbe.zc(720525004) + RuntimeProbe.zc(720530827), title);
        Assert.Equal(client.bjt(), machineCode);
        Assert.Equal(machineCode, clipboard);
        Assert.Equal(new[]
        {
            RuntimeProbe.zc(720622498) + "|" + RuntimeProbe.zc(720531466),
            RuntimeProbe.zc(720531576) + "|" + RuntimeProbe.zc(720531567),
            RuntimeProbe.zc(720532345) + "|" + LicenseClient.RefusalLabel,
        }, boxes);
        Assert.Equal(new[] { "SAVED-KEY", RuntimeProbe.zc(720531567), string.Empty }, steps);
        Assert.True(openAfterRefusal);
        Assert.Equal(1, closedCount);
        Assert.Equal(RuntimeProbe.zc(720572820), form.GetResult());
        Assert.False(form.IsActivated());
        Assert.Null(form.GetDetails());
    }

    /// <summary>
    /// The version in the dialog's title is the one the build stamped into Program.exe.
    /// </summary>
    [Fact]
    public void VersionStringIsTheProgramsFileVersion()
    {
        string exe = typeof(ActivationForm).Assembly.Location;
        Assert.Equal(FileVersionInfo.GetVersionInfo(exe).FileVersion, AppVersion.GetVersionString());
    }
}
