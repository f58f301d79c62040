/*
 * Exercises FlatFielder through iFlatFielder in this process. The module initializer sets the
 * device list before any test runs: COM7's product ID 42 is not a known type, and COM8 has none.
 * On builds an instance with its port already set.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using FlatFielderComUtility;
using Xunit;

namespace FlatFieldTests
{
    // FlatFielder as a host program drives it, in this process, against the FTD2XX_NET stand-in's devices.
    [Collection("Devices")]
    public class FlatFielderTests
    {
        [ModuleInitializer]
        internal static void AttachDevices()
        {
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "COM5=99,COM6=19,COM7=42,COM8=");
            // The library waits 50 ms for an answer that comes on a thread-pool thread: keep the test runner from starving the pool.
            ThreadPool.SetMinThreads(16, 16);
        }

        private static iFlatFielder On(string port) => new FlatFielder { ComPort = port };

        [Fact]
        public void ComPortIsSavedAndReadBack()
        {
            // Setting ComPort saves it, so a new FlatFielder with no port given picks up COM6 and
            // its device.
            On("COM6");
            Assert.Equal("Flat_Man", new FlatFielder().DeviceDescription);
            Assert.Equal("COM6", new FlatFielder().ComPort);
        }

        [Fact]
        public void DescribesTheDeviceOnItsPort()
        {
            Assert.Equal("Flip_Flat", On("COM5").DeviceDescription);
            Assert.True(On("COM5").IsFlipFlat);
            Assert.False(On("COM6").IsFlipFlat);
        }

        [Fact]
        public void PowerOnClosesAnOpenCoverAndPowerOffTurnsTheLightOff()
        {
            iFlatFielder flatFielder = On("COM5");
            flatFielder.IsOpen = true;
            flatFielder.Power = true;
            Assert.False(flatFielder.IsOpen);
            Assert.True(flatFielder.Power);
            // Just after the light is powered on, Ready still reads false.
            Assert.False(flatFielder.Ready);
            flatFielder.Power = false;
            Assert.False(flatFielder.Power);
        }

        [Fact]
        public void IsOpenOpensAndClosesAFlipFlatsCover()
        {
            iFlatFielder flatFielder = On("COM5");
            flatFielder.IsOpen = true;
            Assert.True(flatFielder.IsOpen);
            flatFielder.IsOpen = false;
            Assert.False(flatFielder.IsOpen);
        }

        [Fact]
        public void BrightnessIsSetAndReadBack()
        {
            iFlatFielder flatFielder = On("COM6");
            flatFielder.Brightness = 77;
            Assert.Equal(77, flatFielder.Brightness);
        }

        [Fact]
        public void RaisesItsErrors()
        {
            Assert.Equal("A flat-fielder was not found on port COM9", Assert.Throws<ApplicationException>(() => On("COM9").IsFlipFlat).Message);
            // A device that is present but has an unrecognized product ID raises a different error
            // than an empty port does.
            Assert.Equal("Flat-fielder device type not recognized. Please contact device manufacturer", Assert.Throws<ApplicationException>(() => On("COM7").IsFlipFlat).Message);
            // With only COM8, which has an empty ID, the example program reports that no
            // flat-fielders were found and exits with 0.
            Assert.EndsWith("No attached flat-fielders found\nexit 0", AACmdTests.Run("FlatFielderExample", "COM8=", AACmdTests.NewFolder(), "COM5"));
        }
    }
}
