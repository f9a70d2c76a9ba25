using System.Windows.Forms;
using WeltaNor.Controls;
using Xunit;

namespace WeltaNor.Tests
{
    public class DashboardTests
    {
        [Fact]
        public void FirstStartOnBlankBoardWarnsThenFormatsEightProfiles()
        {
            Bed.Device.Dispose();
            Bed.Board.Erase();
            Device d = null;
            var boxes = Bed.Boxes(() => d = new Device(), "OK");
            Assert.Equal(new[] { "Your device needs to be re-configured." }, boxes);
            Assert.Equal(8, d.ProfileManager.Profiles.Count);
            Assert.Equal("Profile #8", d.ProfileManager.Profiles[7].Name);
            Assert.Equal("Profile #1", d.Name);
            Assert.Same(d, Device.Current);
        }

        [Fact]
        public void StartShowsProfileAndSampleRateAndFollowsTheConnection()
        {
            Bed.Device.ProfileManager.Profiles.Current = Bed.Device.ProfileManager.Profiles[0];
            using (var form = new Dashboard())
            {
                form.Show();
                var status = form.MainMenuStrip.Parent.Controls.Find("statusStrip1", false)[0] as StatusStrip;
                Bed.Until(() => status.Items[2].Text == "Samplerate: 500 Hz");
                Assert.Equal("WeltaNor Dashboard - Profile #1", form.Text);
                Assert.Equal("Connected - Profile #1", status.Items[0].Text);

                Bed.Board.Unplug();
                Bed.Until(() => status.Items[0].Text == "NOT Connected");
                Bed.Board.Plug();
                Bed.Until(() => status.Items[0].Text == "Connected - Profile #1");

                Bed.Menu(form, "File", "Exit").PerformClick();
                Bed.Until(() => form.IsDisposed || !form.Visible);
            }
        }
    }
}
