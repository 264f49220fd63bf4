/*
 * Checks that GMResources returns its fixed strings, its 16-pixel icons and its bitmap images,
 * including the fallbacks for unknown keys.
 */
using System.Drawing;
using RalraVelOfficeResources;
using Xunit;

namespace Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void GetStringReturnsTheDocumentedTextAndEmptyForAnUnknownName()
        {
            GMResources res = new GMResources();
            Assert.Equal("Couldn't advise on resource: {0}", res.GetString("AdviseFailedMessage"));
            Assert.Equal("&About...", res.GetString("btnAbout"));
            // A name with no entry yields an empty string rather than null or an exception.
            Assert.Equal(string.Empty, res.GetString("NoSuchEntry"));
        }

        [Fact]
        public void GetIconAndGetImageReturnThePlaceholders()
        {
            GMResources res = new GMResources();
            // The cast to 9 is a value outside the named members; GetIcon still returns a
            // 16-pixel-wide icon for it.
            foreach (GMResources.IconType type in new[] { GMResources.IconType.FRS, GMResources.IconType.Setup, (GMResources.IconType)9 })
                Assert.Equal(16, res.GetIcon(type).Width);
            Assert.IsType<Bitmap>(res.GetImage(GMResources.ImageType.GMIconPNG));
            Assert.IsType<Bitmap>(res.GetImage(GMResources.ImageType.Image1));
        }
    }
}
