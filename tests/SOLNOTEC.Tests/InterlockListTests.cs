/*
 * Checks that an interlocked list's Current starts empty and then holds only the last mode set.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class InterlockListTests
    {
        /// <summary>
        /// Compiles with an empty body, so ICPLLCOwner has no member a class must implement.
        /// </summary>
        private class Owner : ICPLLCOwner
        {
        }

        [Fact]
        public void Current_IsTheLastModeSet()
        {
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(new Owner(),
                new SOLNOTECListButtonsDevice { Name = "Hall", coverType = "thermostat" }, "Mode");
            Assert.Equal(string.Empty, list.Current);
            list.setMode("Heat");
            list.setMode("Cool");
            Assert.Equal("Cool", list.Current);
        }
    }
}
