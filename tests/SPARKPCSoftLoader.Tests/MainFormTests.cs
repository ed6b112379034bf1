using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SPARKPCSoftLoader.Tests
{
    public class MainFormTests
    {
        [DllImport("libX11")] static extern IntPtr XOpenDisplay(IntPtr name);

        // Xvfb resets when its last client leaves, and GDI+ opens and closes a display just
        // before the first form opens its own, which now and then meets that reset and fails. A
        // display held open for the tests keeps the server from resetting.
        static MainFormTests()
        {
            XOpenDisplay(IntPtr.Zero);
        }

        [Fact]
        public void ShownFormHasLogoIconVersionAndWholePortNames()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                Application.DoEvents();

                Assert.NotNull(((Label)form.Controls.Find("label_logo", true)[0]).Image);
                Assert.Equal("FenbeDex V1.0.0", form.Text);
                ComboBox ports = (ComboBox)form.Controls.Find("comboBox_Port", true)[0];
                Assert.Equal(SerialPort.GetPortNames().Distinct().OrderBy(port => port, StringComparer.Ordinal),
                             ports.Items.Cast<string>().OrderBy(port => port, StringComparer.Ordinal));
                form.Close();
            }
        }

        [Fact]
        public void StartWithNoPortSelectedGoesOnToTheFirmware()
        {
            // The saved package is one that does not exist, so gzip fails on it whatever package
            // this machine last chose. The form reads all three values once the key exists, so a
            // new key gets the form's own default port too.
            RegistryKey saved = Registry.CurrentUser.CreateSubKey(@"Software\GARVIRO\PM700");
            object path = saved.GetValue("path", @"C:\"), name = saved.GetValue("name", "");
            saved.SetValue("path", Path.GetTempPath());
            saved.SetValue("name", "missing-package.bin");
            saved.SetValue("port", saved.GetValue("port", "COM1"));
            using (MainForm form = new MainForm())
            {
                form.Show();
                // The form has read the saved package: the machine's own choice goes back.
                saved.SetValue("path", path);
                saved.SetValue("name", name);
                saved.Close();
                ((ComboBox)form.Controls.Find("comboBox_Port", true)[0]).SelectedIndex = -1;
                string shown = null;
                Timer closer = new Timer { Interval = 100, Enabled = true };
                closer.Tick += (sender, e) =>
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form);
                    if (dialog != null)
                    {
                        shown = dialog.Text;
                        dialog.Close();
                    }
                };

                ((Button)form.Controls.Find("button_start", true)[0]).PerformClick();

                closer.Dispose();
                Assert.Equal("FenbeDex error", shown);
                form.Close();
            }
        }
    }
}
