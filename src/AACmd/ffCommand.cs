/*
 * A command-line controller for a flat-field light panel, driven through FlatFieldLibrary. The
 * first argument is either a port number or "A", which only lists the devices found. With a port
 * number, it looks for a device on "COM" plus that number and tries to connect up to five times.
 * It then runs each argument as a one-letter command. For the last open, close, light-on or
 * light-off command, it polls the device until the state changes or the wait runs out. Finally it
 * disconnects and appends a log. Two builders collect the same header and command replies:
 * resultString for the console and resultStringF for the log file. Only the log also gets every
 * wait-phase message.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace RalvaLix
    {
    /// <summary>
    /// Holds only the entry point; all working state lives in Main's locals.
    /// </summary>
    internal class ffCommand
        {
        /// <summary>
        /// Returns 0 on success or after listing devices, and -1 on any failure. For example, "3
        /// B128 L" connects to COM3, sets brightness to 128, turns the light on and waits for it.
        /// Each failure path pauses about 3 seconds before returning.
        /// </summary>
        private static int Main(string[] args)
            {

            bool isAAFlipFlat = false;     // if device id indicates that device is AA flip-flat then this is true
            int tout = 30;                  // timeout (x100 ms)
            StringBuilder resultString = new StringBuilder();
            StringBuilder resultStringS = new StringBuilder();
            StringBuilder resultStringF = new StringBuilder();

            // Printed and logged when no connect attempt succeeds; also appended to the exception
            // text when connecting throws.
            string errorString = "WARNING Could not \r\nconnect to Minotro Product.\r\n";

            // Poll interval in milliseconds for the cover and light waits: 30 polls give up to 15
            // s for the cover, and 6 polls give 3 s for the light.
            int coverWaitDuration = 500;
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            if (args.Length == 0)     // just a check that we have at least one argument
                {
                Console.WriteLine("WARNING No COM port\r\n specified or incorrect format.\r\n");
                // Pauses 30 × 100 ms, about 3 seconds, before the error return.
                for (tout = 30; tout != 0; tout--)
                    {
                    Thread.Sleep(100);
                    }
                return -1;
                }

            FlatFieldLibrary theFlatDevice = new FlatFieldLibrary();
            
            string Results_String = string.Empty;     // to return results

            Results_String = "\r\nMinotro Astro Flip-Flat/Flat-Man Controller\r\n";

            resultString.Append(Results_String);
            resultStringF.Append(Results_String);
            Results_String = string.Empty;

            DateTime rightNow = DateTime.Now;
            Results_String = rightNow.ToString() + "\r\n";
            resultString.Append(Results_String);
            resultStringF.Append(Results_String);
            Results_String = string.Empty;

            string usageString = string.Empty;
            string strPort = string.Empty;
            int comPortNo = 0;
            int connectAttempts = 0;
            var connected = false;
            int i = 0;
            // An argument such as "COM3" fails to parse and takes the warning branch below. "-1"
            // parses but later builds "COM-1", which matches no device.
            var isPortNumber = int.TryParse(args[0], out comPortNo);
            if (isPortNumber) { strPort = args[0]; }
            else if (args[0].ToUpper() == "A")
                {
                try
                    {
                    // The device list is needed for the listing. If filling it throws, the message
                    // is printed and listing goes on with whatever AaDevices holds.
                    theFlatDevice.popAADevListUsing(false);
                    }
                catch (Exception Ex)
                    {
                    Console.Write(Ex.Message);
                    }
                StringBuilder sb = new StringBuilder();
                // A null list prints "No Devices Found". An empty but non-null list prints "0
                // Minotro Device(s) Found:" with no entries.
                if (theFlatDevice.AaDevices != null)
                    {
                    sb.Append(theFlatDevice.AaDevices.Count.ToString() + " Minotro Device(s) Found:\n");
                    foreach (device dl in theFlatDevice.AaDevices)
                        {
                        sb.Append(dl.AAProdIDName);
                        sb.Append(" on ");
                        sb.Append(dl.ComPort);
                        sb.Append(",\n"); 
                        }
                    }
                else { sb.Append("No Devices Found"); }
                Results_String = sb.ToString();
                Console.WriteLine(Results_String);
                for (tout = 30; tout != 0; tout--) Thread.Sleep(100);
                return 0;
                }
            else
                {
                Results_String = args[0].ToString() + " WARNING No COM port specified \r\nor incorrect format.\r\n";
                Console.WriteLine(Results_String);
                for (tout = 30; tout != 0; tout--) Thread.Sleep(100);
                return -1;
                }

            resultString.Append(Results_String);
            resultStringF.Append(Results_String);
            Results_String = string.Empty;

            Results_String = "COMPORT:"+ strPort + "\r\n";

            resultString.Append(Results_String);
            resultStringF.Append(Results_String);
            Results_String = string.Empty;

            try
                {
                // The device list is filled again here so that the chosen port can be matched to a
                // device index and product ID.
                theFlatDevice.popAADevListUsing(false);
                }
            catch (Exception Ex)
                {
                Console.Write(Ex.Message);
                }

            // For example, an argument of "3" gives "COM3", which is compared exactly, case
            // included, with each device's ComPort.
            string ProperPort = "COM" + strPort;
            bool foundPort = false;
            if (theFlatDevice.AaDevices != null)
                {
                if (theFlatDevice.AaDevices.Count != 0)
                    {
                    // The loop does not stop at a match, so if several entries share the port, the
                    // last one's index and product ID are kept.
                    foreach (device dl in theFlatDevice.AaDevices)
                        {
                        if (dl.ComPort == ProperPort)
                            {
                            theFlatDevice.DevIndex = dl.DevIndex;
                            theFlatDevice.ProdIDNum = dl.AAProdIDNum;
                            foundPort = true;
                            }
                        }
                    }
                }
            else
                {
                Results_String = "No AA devices connected";
                Console.WriteLine(Results_String);
                for (tout = 30; tout != 0; tout--)
                    {
                    Thread.Sleep(100);
                    }
                return -1;
                }
            // Also reached when the list exists but is empty, since foundPort stays false.
            if (!foundPort)
                {
                Results_String = "No AA device on " + ProperPort;
                Console.WriteLine(Results_String);
                for (tout = 30; tout != 0; tout--)
                    {
                    Thread.Sleep(100);
                    }
                return -1;
                }
            try
                {
                // Up to five connect attempts, 100 ms apart. The first success breaks out, and an
                // exception from any attempt aborts the program at once.
                for (i = 0; i < 5; i++)
                    {
                    connected = theFlatDevice.ConnectOnPort(theFlatDevice.DevIndex);


                    if (connected == true) { break; }

                    Thread.Sleep(100);
                    connectAttempts++;
                    }
                }
            catch (Exception Ex)
                {
                Console.WriteLine(Ex.Message + "\r\n\r\n" + errorString);
                for (tout = 30; tout != 0; tout--)
                    {
                    Thread.Sleep(100);
                    }
                return -1;
                }
            // All five attempts returned false; the text collected so far is printed with the
            // connection warning.
            if (!connected)
                {
                resultString.Append(errorString);
                resultStringF.Append(errorString);
                Console.Write(resultString);
                for (tout = 30; tout != 0; tout--)
                    {
                    Thread.Sleep(100);
                    }
                return -1;
                }



            // Results_String is empty at this point, so nothing is added.
            resultString.Append(Results_String);
            resultStringF.Append(Results_String);
            Results_String = string.Empty;
            bool silent = false;

            // Product IDs "99" and "98" mark a motorized cover; "19", "10" and "15" do not. An
            // unknown ID leaves isAAFlipFlat false, and its message stays in Results_String until
            // the first pass of the argument loop appends it.
            switch (theFlatDevice.ProdIDNum)
                {
                case "99":
                    isAAFlipFlat = true;
                    break;
                case "19":
                case "10":
                case "15":
                    isAAFlipFlat = false;
                    break;
                case "98":
                    isAAFlipFlat = true;
                    break;
                default:
                    Results_String = "Device ID not recognized";
                    break;
                }

            string cmdList = string.Empty;
            string cmdParam = string.Empty;
            int pocBright = 0;

            // Every argument is scanned, the port number included. Only the first character counts
            // and case is ignored, so "open", "o" and "O" act the same. O, C and D act on the
            // device at once. The last of O, C, L or D sets usageString, which decides the single
            // wait that follows.
            foreach (string arg in args)
                {
                try
                    {
                    // An empty argument makes Substring throw, which the catch below turns into a
                    // disconnect and a -1 return.
                    cmdList = arg.Substring(0, 1).ToUpper();
                    // An argument whose first character is a digit is skipped; this is how the
                    // port-number argument passes through. The parse overwrites comPortNo, which
                    // is no longer needed by this point.
                    var test = int.TryParse(cmdList, out comPortNo);
                    if (!test)
                        {
                        switch (cmdList)
                            {
                            case "O":
                                if (isAAFlipFlat)
                                    {
                                    theFlatDevice.OpenCover();
                                    usageString = "open";
                                    }
                                else
                                    {
                                    Results_String = "This product is not motorized\r\n"; ;
                                    }
                                break;
                            case "C":
                                if (isAAFlipFlat)
                                    {
                                    theFlatDevice.CloseCover();
                                    usageString = "close";
                                    }
                                else
                                    {
                                    Results_String = "This product is not motorized\r\n"; ;
                                    }
                                break;
                            case "L":
                                // The light is only switched on in the wait phase below, after any
                                // needed cover closing.
                                usageString = "lighton";
                                break;
                            case "D":
                                // Sent at once; the wait phase below then polls until the light
                                // reports off.
                                theFlatDevice.TurnLightOff();
                                usageString = "lightoff";
                                break;
                            case "B":
                                {
                                int brlen = 0;
                                brlen = arg.Length - 1;
                                // The number after "B" is the brightness. "B300" is clamped to 255
                                // and "B-5" to 0. A bare "B" or a non-number makes Convert.ToInt16
                                // throw. So does a value outside the Int16 range. The throw ends
                                // the run with -1.
                                cmdParam = arg.Substring(1, brlen);
                                pocBright = Convert.ToInt16(cmdParam);
                                if (pocBright > 255) { pocBright = 255; };
                                if (pocBright < 0) { pocBright = 0; };
                                theFlatDevice.Brightness = pocBright;
                                Results_String = "Set brightness to (0-255): " + pocBright.ToString() + "\r\n";
                                }
                                break;
                            case "G":
                                Results_String = "Brightness is " + theFlatDevice.Brightness + "\r\n";
                                break;
                            case "V":
                                Results_String = "AACmd Version: "+ version + "\r\n";
                                break;
                            case "F":
                                Results_String = "Firmware Version: " + theFlatDevice.FwVersion + "\r\n";
                                break;
                            case "S":
                                silent = true;
                                break;
                            case "P":
                                Results_String = "ProductID: " + theFlatDevice.ProdIDNum;
                                break;
                            case "A":

                                // AaDevices is non-null here, because a null list made the program
                                // return before connecting.
                                StringBuilder sb = new StringBuilder(theFlatDevice.AaDevices.Count.ToString() + " Minotro Device(s) Found:\n");
                                foreach (device dl in theFlatDevice.AaDevices)
                                    {
                                    sb.Append(dl.AAProdIDName);
                                    sb.Append(" on ");
                                    sb.Append(dl.ComPort);
                                    sb.Append(",\n");
                                    }
                                Results_String = sb.ToString();
                                break;
                            default:
                                Results_String = cmdList + " Command not recognized\r\n";
                                break;
                            }
                        }
                    }
                catch (Exception Ex)
                    {
                    // Any failing command ends the run. If Disconnect itself throws, the warning
                    // and the pause are skipped, but -1 is still returned.
                    try
                        {
                        theFlatDevice.Disconnect();
                        Console.WriteLine("WARNING\r\n" + Ex.Message + "\r\n");
                        for (tout = 30; tout != 0; tout--)
                            {
                            Thread.Sleep(100);
                            }
                        }
                    catch (Exception)
                        {
                        }
                    return -1;
                    }

                // Every argument's reply, or an empty string, is added to both builders and then
                // cleared, so replies appear in argument order.
                resultString.Append(Results_String);
                resultStringF.Append(Results_String);
                Results_String = string.Empty;
                }

            // Command replies are printed before the wait phase, so any wait messages come after
            // them.
            if (silent)
                {
                Console.Write(resultStringS);
                }
            else
                {
                Console.Write(resultString);
                }
            tout = 0;
            switch (usageString)
                {
                case "close":
                    Results_String = "Closing Flip-Flat.\r\n";
                    if (!silent) { Console.Write(Results_String); }
                    resultStringF.Append(Results_String);
                    Results_String = string.Empty;
                    // Polls every 500 ms for up to 30 tries; a nonzero tout afterward means the
                    // cover reported closed before the count ran out.
                    for (tout = 30; !theFlatDevice.IsCoverClosed && tout != 0; tout--) Thread.Sleep(coverWaitDuration);
                    if (tout != 0) { Results_String = "Flip-Flat closed.\r\n"; }
                    else { Results_String = "Timedout while closing.\r\n"; }
                    // The final outcome line is printed even in silent mode, unlike the progress
                    // line above.
                    Console.Write(Results_String);
                    resultStringF.Append(Results_String);
                    Results_String = string.Empty;
                    break;
                case "open":
                    Results_String = "Opening Flip-Flat.\r\n";
                    if (!silent) { Console.Write(Results_String); }
                    resultStringF.Append(Results_String);
                    Results_String = string.Empty;
                    // Same wait as for closing, but for IsCoverOpen: up to 30 polls of 500 ms.
                    for (tout = 30; !theFlatDevice.IsCoverOpen && tout != 0; tout--) Thread.Sleep(coverWaitDuration);
                    if (tout != 0) { Results_String = "Flip-Flat open.\r\n"; }
                    else { Results_String = "Timedout while opening.\r\n"; }
                    Console.Write(Results_String);
                    resultStringF.Append(Results_String);
                    Results_String = string.Empty;
                    break;
                case "lighton":
                    Results_String = "Turning on Light.\r\n";
                    if (!silent) { Console.Write(Results_String); }                    
                    resultStringF.Append(Results_String);
                    Results_String = string.Empty;
                    
                    // On a motorized unit, the cover is closed before the light is turned on. If
                    // it was already closed, only that status is reported.
                    if (isAAFlipFlat)
                        {
                        if (theFlatDevice.IsCoverClosed)
                            {
                            Results_String = "Flip-Flat closed.\r\n";
                            }
                        else
                            {
                            Results_String = "Flip-Flat not closed.\r\n";
                            if (!silent) { Console.Write(Results_String); }
                            resultStringF.Append(Results_String);
                            Results_String = string.Empty;
                            theFlatDevice.CloseCover();
                            Results_String = "Closing Flip-Flat.\r\n";
                            if (!silent) { Console.Write(Results_String); }
                            resultStringF.Append(Results_String);
                            Results_String = string.Empty;
                            for (tout = 30; !theFlatDevice.IsCoverClosed && tout != 0; tout--) Thread.Sleep(coverWaitDuration);
                            if (tout != 0) { Results_String = "Flip-Flat closed.\r\n"; }
                            else { Results_String = "Timedout while Closing.\r\n"; }
                            }
                        }
                    // For a unit that is not motorized, Results_String is empty here, so only an
                    // empty string is written and logged.
                    if (!silent) { Console.Write(Results_String); }
                    resultStringF.Append(Results_String);
                    // The brightness is read before switching on, so the success message can
                    // report the level in use.
                    pocBright = theFlatDevice.Brightness;
                    theFlatDevice.TurnLightOn();
                    // Allows up to 6 polls of 500 ms, about 3 seconds, for the light to report on.
                    for (tout = 6; !theFlatDevice.IsLightOn && tout != 0; tout--) Thread.Sleep(coverWaitDuration);
                    if (tout != 0) { Results_String = "Light is on at brightness: " + pocBright.ToString() + "\r\n"; }
                    else { Results_String = "Timedout while waiting for light.\r\n"; }
                    Console.Write(Results_String);
                    resultStringF.Append(Results_String);
                    Results_String = string.Empty;
                    break;
                case "lightoff":
                    Results_String = "Turning off light.\r\n";
                    if (!silent) { Console.Write(Results_String); }
                    resultStringF.Append(Results_String);
                    Results_String = string.Empty;
                    // Waits while the light still reports on, using the same 3-second limit; the
                    // off command itself was sent during argument processing.
                    for (tout = 6; theFlatDevice.IsLightOn && tout != 0; tout--) Thread.Sleep(coverWaitDuration);
                    if (tout != 0) { Results_String = "Light is off.\r\n"; }
                    else { Results_String = "Timedout while waiting for light.\r\n"; }
                    Console.Write(Results_String);
                    resultStringF.Append(Results_String);
                    Results_String = string.Empty;
                    break;
                default:
                    break;
                }

            // Disconnects on the success path before the log is written, so a log failure cannot
            // leave the device connected.
            theFlatDevice.Disconnect();

            if (!silent)
                {
                StreamWriter sw = StreamWriter.Null;
                try
                    {
                    // Appends to FFLog.txt in the current working directory and creates the file
                    // if needed. Closing the writer also closes the file stream. Any error is
                    // ignored, and the run still returns 0.
                    FileStream fs = new FileStream("FFLog.txt", FileMode.Append);
                    sw = new StreamWriter(fs);
                    sw.Write(resultStringF);
                    sw.Close();
                    }
                catch (Exception)
                    {
                    }
                }

            if (!silent)
                {
                // Outside silent mode, pauses about 3 seconds (30 × 100 ms) before the successful
                // return; silent runs return at once.
                for (tout = 30; tout != 0; tout--)
                    {
                    Thread.Sleep(100);
                    }
                }
            return 0;
            }
        }
    }
