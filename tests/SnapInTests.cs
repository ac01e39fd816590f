/*
 * Runs AdminConsoleSnapin against the MMC stub, checking the image lists filled on construction
 * and that a failing start-up still shuts down cleanly.
 */
using System.Drawing;
using System.IO;
using Ui.Mmc;
using Xunit;

public class SnapInTests
{
    [Fact]
    public void LoadingAddsBothIconStripsWithTheTransparentColour()
    {
        var snapIn = new AdminConsoleSnapin();

        Assert.Equal(2, snapIn.SmallImages.Count);
        Assert.Equal(2, snapIn.LargeImages.Count);
        Assert.Equal(Color.FromArgb(0, 128, 128), snapIn.SmallImages.TransparentColor);
        Assert.Equal(Color.FromArgb(0, 128, 128), snapIn.LargeImages.TransparentColor);
    }

    [Fact]
    public void FailedInitializationShutsDownWithoutAnotherException()
    {
        // Main calls OnShutdown in a finally block, so the FileNotFoundException only reaches the
        // assertion if shutdown throws nothing of its own.
        Assert.Throws<FileNotFoundException>(() => AdminConsoleSnapin.Main(new[] { typeof(AdminConsoleSnapin).AssemblyQualifiedName }));
    }
}
