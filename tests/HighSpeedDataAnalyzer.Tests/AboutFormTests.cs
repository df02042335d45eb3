/*
 * Builds the about window without showing it, then checks its direct child controls for the
 * module's title label and for exactly two picture boxes, each holding an image.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace HighSpeedDataAnalyzer.Tests
{
    public class AboutFormTests
    {
        [Fact]
        public void AboutWindowShowsProductAndBothLogos()
        {
            using (var about = new AboutForm())
            {
                Assert.Contains(about.Controls.OfType<Label>(), label => label.Text == "Angular Domain Analysis Module");
                var logos = about.Controls.OfType<PictureBox>().ToList();
                Assert.Equal(2, logos.Count);
                Assert.All(logos, logo => Assert.NotNull(logo.Image));
            }
        }
    }
}
