using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.FileAccessor;
using Xunit;

namespace InstallationManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void ReleasesAccessorFindsShippedRelease()
        {
            ReleasesAccessor.GetInstance().Initialize();
            Assert.Equal("torneTec Release 2013-A", ReleasesAccessor.GetInstance().GetReleaseByCDBuildNumberAndVersion("1425", "7.4"));
            Assert.Equal(string.Empty, ReleasesAccessor.GetInstance().GetReleaseByCDBuildNumberAndVersion("0", "7.4"));
        }
    }
}
