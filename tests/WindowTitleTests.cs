/*
 * Checks that the first start logs the window title within two frames.
 */
using Xunit;

public class WindowTitleTests
{
    [Fact]
    public void TheMainSceneSetsTheWindowTitle()
    {
        using (var run = new PlayerRun())
        {
            Assert.Contains("Window title: Mixer 1.0.0 - Beta", run.FirstStart("frames 2"));
        }
    }
}
