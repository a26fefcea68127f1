/*
 * Checks that ApplicationState.StartUp reads command-line switches into the shared singleton, and
 * that ReleasesAccessor maps a build number and a version to a release name. Each StartUp call
 * works on the values left by earlier calls, and the tests depend on that.
 */
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.FileAccessor;
using Xunit;

namespace InstallationManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartArgumentsSetTheApplicationState()
        {
            ApplicationState state = ApplicationState.GetInstance();

            state.StartUp(new[] { "-view", "LicenseView" });
            Assert.Equal(ApplicationState.ManagerViews.LicenseView, state.AppStartupView);

            // An unknown switch and an unknown view name are expected to be ignored, so the view
            // from the previous call stays.
            state.StartUp(new[] { "-unknown", "-view", "NoSuchView" });
            Assert.Equal(ApplicationState.ManagerViews.LicenseView, state.AppStartupView);

            // -pfv takes the next argument as the file name and selects ProgramFaultView, while
            // -verbose and -trace set their flags.
            state.StartUp(new[] { "-pfv", "fault.txt", "-verbose", "-trace" });
            Assert.Equal(ApplicationState.ManagerViews.ProgramFaultView, state.AppStartupView);
            Assert.Equal("fault.txt", state.ProgramFaultFileName);
            Assert.True(state.Verbose);
            Assert.True(state.ActionTrace);
        }

        [Fact]
        public void ProgramFaultViewWithoutFileName()
        {
            ApplicationState state = ApplicationState.GetInstance();
            // A file name is set first, so the next call can show that it gets reset.
            state.StartUp(new[] { "-pfv", "fault.txt" });

            // When -pfv is followed by another switch, the file name is expected to become empty
            // rather than take "-verbose" or keep the old value.
            state.StartUp(new[] { "-pfv", "-verbose" });

            Assert.Equal(ApplicationState.ManagerViews.ProgramFaultView, state.AppStartupView);
            Assert.Equal(string.Empty, state.ProgramFaultFileName);
        }

        [Fact]
        public void ReleasesAccessorFindsShippedRelease()
        {
            ReleasesAccessor.GetInstance().Initialize();
            // The version matters as well as the build number: 7.4.1 adds SP1, and an unknown
            // build number yields an empty string.
            Assert.Equal("torneTec Release 2013-A", ReleasesAccessor.GetInstance().GetReleaseByCDBuildNumberAndVersion("1425", "7.4"));
            Assert.Equal("torneTec Release 2013-A SP1", ReleasesAccessor.GetInstance().GetReleaseByCDBuildNumberAndVersion("1425", "7.4.1"));
            Assert.Equal(string.Empty, ReleasesAccessor.GetInstance().GetReleaseByCDBuildNumberAndVersion("0", "7.4"));
        }
    }
}
