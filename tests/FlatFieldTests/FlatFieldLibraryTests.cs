using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using RalvaLix;
using Xunit;

namespace FlatFieldTests
{
    // FlatFieldLibrary as a library: panels from the FTD2XX_NET stand-in, and the Flat-Man XL stand-in on a pseudo-terminal that socat links into the working folder.
    [Collection("Devices")]
    public class FlatFieldLibraryTests
    {
        /// <summary>
        /// SetCurrentDirectory is process-wide, and socat creates the relative link there. The loop
        /// waits at most 100 × 50 ms = 5 s for the link and returns whether or not it appeared.
        /// </summary>
        private static Process SerialPort(string name, string program)
        {
            Directory.SetCurrentDirectory(AACmdTests.NewFolder());
            var start = new ProcessStartInfo("socat") { RedirectStandardError = true };
            start.ArgumentList.Add("pty,link=" + name + ",raw,echo=0");
            start.ArgumentList.Add("SYSTEM:" + program);
            var socat = Process.Start(start);
            for (int i = 0; i < 100 && !File.Exists(name); i++) Thread.Sleep(50);
            return socat;
        }

        [Fact]
        public void DrivesTheXLOnASerialPort()
        {
            using var xl = SerialPort("COM7", "dotnet " + Path.Combine(AppContext.BaseDirectory, "FlatManXL.dll"));
            var library = new FlatFieldLibrary();
            try
            {
                // Waiting for the ready line means the stub is already reading before the probe is
                // sent.
                Assert.Equal("Flat-Man XL stand-in ready", xl.StandardError.ReadLine());
                // The port can be given as a bare number here and as a full name like "COM9"
                // below.
                Assert.True(library.ConnectToXL("7"));
                library.Brightness_XL = 128;
                library.TurnOn_XL();
                Assert.True(library.IsLightOn_XL);
                // Brightness 128 reaches the stub as a DAC value of 576, and 255 reaches its top
                // value of 1000.
                Assert.Equal(576, library.XLValue);
                library.Brightness_XL = 255;
                library.TurnOn_XL();
                Assert.Equal(1000, library.XLValue);
                library.TurnOff_XL();
                Assert.False(library.IsLightOn_XL);
                Assert.Equal(0, library.XLValue);
            }
            finally
            {
                xl.Kill(true);
            }
        }

        [Fact]
        public void XLThatStopsAnsweringIsNotReportedOn()
        {
            // dd lets only the probe, one setting and one question through; the next question goes unanswered.
            using var xl = SerialPort("COM7", "dd bs=1 count=16 status=none | dotnet " + Path.Combine(AppContext.BaseDirectory, "FlatManXL.dll") + "; sleep 30");
            var library = new FlatFieldLibrary();
            try
            {
                Assert.Equal("Flat-Man XL stand-in ready", xl.StandardError.ReadLine());
                Assert.True(library.ConnectToXL("7"));
                library.Brightness_XL = 128;
                library.TurnOn_XL();
                Assert.Equal(576, library.XLValue);
                // The unanswered question leaves the light reported as off and the value at 0,
                // even though the setting was accepted.
                Assert.False(library.IsLightOn_XL);
                Assert.Equal(0, library.XLValue);
            }
            finally
            {
                xl.Kill(true);
            }
        }

        [Fact]
        public void ConnectToXLIsFalseWhereNothingAnswers()
        {
            // sleep never writes, so the probe sent to COM9 never gets an answer.
            using var silent = SerialPort("COM9", "sleep 30");
            try
            {
                Assert.False(new FlatFieldLibrary().ConnectToXL("COM9"));
            }
            finally
            {
                silent.Kill(true);
            }
        }

        [Fact]
        public void ConnectsByComPortNameAndReadsAndWritesTheEeprom()
        {
            var library = new FlatFieldLibrary();
            Assert.False(library.ConnectOnPort("COM9"));
            Assert.True(library.ConnectOnPort("5"));
            Assert.Equal("99", library.ProdIDNum);
            library.readFtdiEEProm(library.FtDevice);
            Assert.Equal("Flat Fielder", library.FtEeprom.Description);
            library.FtEeprom.SerialNumber = "MN100005";
            library.writeFtdiEEProm(library.FtDevice);
            library.Disconnect();
            // A lower-case port name also connects.
            Assert.True(library.ConnectOnPort("com5"));
            Assert.Contains(library.AaDevices, d => d.ComPort == "COM5" && d.ProdSerialNumber == "MN100005");
        }
    }
}
