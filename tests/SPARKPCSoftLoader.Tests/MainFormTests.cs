using System.Windows.Forms;
using Xunit;

namespace SPARKPCSoftLoader.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void ShownFormHasLogoIconAndVersionInTitle()
        {
            using (MainForm form = new MainForm())
            {
                form.Show();
                Application.DoEvents();

                Assert.NotNull(((Label)form.Controls.Find("label_logo", true)[0]).Image);
                Assert.Equal("FenbeDex V1.0.0", form.Text);
                form.Close();
            }
        }
    }
}
