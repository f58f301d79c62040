/*
 * Controls a flat-field light panel, with an optional motorized cover, through a shared
 * FlatFieldLibrary instance on the serial port stored in application settings. Every device-facing
 * property calls connectToDevice, does one operation and then disconnects in a finally block.
 * connectToDevice finds the attached device whose port matches the setting, connects and records
 * whether that device has a motorized cover. The Power setter starts a lamp warm-up timer, and
 * Ready reads that timer without touching the device. Because FF is static, all instances share
 * one library object and its selected device.
 */
using System;
using System.Threading;
using RalvaLix;

namespace FlatFielderComUtility
{
    /// <summary>
    /// Contract for a flat-fielder. ComPort selects the device, and each other member reports or
    /// drives that device's lamp, cover or brightness.
    /// </summary>
    public interface iFlatFielder
    {
        string ComPort
        {
            get;
            set;
        }

        string DeviceDescription
        {
            get;
        }

        bool Power
        {
            get;
            set;
        }

        bool IsFlipFlat
        {
            get;
        }

        bool IsOpen
        {
            get;
            set;
        }

        int Brightness
        {
            get;
            set;
        }

        bool Ready
        {
            get;
        }
    }

    public class FlatFielder:iFlatFielder
    {

        /// <summary>
        /// Time the current warm-up began. Ready measures its 15 second delay from this value.
        /// </summary>
        private DateTime lampStartTime = DateTime.Now;
        /// <summary>
        /// Product ID strings that connectToDevice compares with FF.ProdIDNum. FFID and FMAID mark
        /// motorized devices; FMID, XLID and FMLID mark devices without a cover.
        /// </summary>
        private const string FFID = "99";
        private const string FMID = "19";
        private const string XLID = "10";
        private const string FMLID = "15";
        private const string FMAID = "98";
        private const bool PING = true;
        /// <summary>
        /// Passed to popAADevListUsing when connectToDevice builds the list of attached devices.
        /// </summary>
        private const bool DESCR = false;

        /// <summary>
        /// Static, so every FlatFielder instance shares the same library object, its device list
        /// and its selected DevIndex.
        /// </summary>
        private static FlatFieldLibrary FF;
        /// <summary>
        /// Set by each connectToDevice call from the product ID. The cover logic in Power and
        /// IsOpen depends on it.
        /// </summary>
        private bool motorized;
        /// <summary>
        /// True from the moment the lamp is switched on with nonzero brightness until Power is set
        /// false.
        /// </summary>
        private bool lampIsWarmingUp;
        /// <summary>
        /// Product name of the matched device. It keeps the value "Unknown" until connectToDevice
        /// matches a device.
        /// </summary>
        private string desc = "Unknown";
        
        static FlatFielder()
	    {
            FF = new FlatFieldLibrary();
	    }
        
        public string ComPort
        {
            get
            {
                return Properties.Settings1.Default.ComPort;
            }
            set
            {
                // Saving the setting matters because connectToDevice reloads the settings before
                // every connection, so an unsaved port would be lost.
                Properties.Settings1.Default.ComPort = value;
                Properties.Settings1.Default.Save();
            }
        }

        public bool Power
        {
            get
            {
                try
                {
                    connectToDevice();
                    // On a motorized device, the lamp counts as off while the cover is not closed,
                    // even if the light itself is lit.
                    if (motorized && !FF.IsCoverClosed)
                    {
                        return false;
                    }
                    else
                    {
                        return FF.IsLightOn;
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    try
                    {
                        FF.Disconnect();
                    }
                    catch { }
                }
            }
            set
            {
                try
                {
                    connectToDevice();
                    if (value)
                    {
                        if (FF.IsLightOn)
                        {
                            // If the light is already on, the warm-up clock is restarted only when
                            // no warm-up is running, so repeated "on" requests do not delay Ready.
                            // This path returns before any cover handling.
                            if (!lampIsWarmingUp)
                            {
                                lampIsWarmingUp = true;
                                lampStartTime = DateTime.Now;
                            }
                            return;
                        }
                        if (motorized)
                        {
                            if (!FF.IsCoverClosed)
                            {
                                // closeCover waits up to 15 s. The second check is still needed
                                // because the property re-reads the device state afterwards.
                                closeCover();
                            }
                            if (!FF.IsCoverClosed)
                            {
                                throw new ApplicationException("Flip-Flat cover did not close as expected.");
                            }
                        }
                        FF.TurnLightOn();
                        // At brightness 0 the lamp is on, but no warm-up starts, so Ready stays
                        // false. For example, switching on at brightness 128 at t=0 gives Ready
                        // false at 10 s and true at 16 s.
                        if (FF.Brightness != 0)
                        {
                            lampIsWarmingUp = true;
                            lampStartTime = DateTime.Now;
                        }
                    }
                    else
                    {
                        if (FF.IsLightOn)
                        {
                            FF.TurnLightOff();
                        }
                        // Clearing the flag makes Ready return false right away after the lamp is
                        // switched off.
                        lampIsWarmingUp = false;
                    }
                }
                catch(Exception)
                {
                    throw;
                }
                finally
                {
                    try
                    {
                        FF.Disconnect();
                    }
                    catch { }
                }
                
            }
        }

        public bool IsFlipFlat
        {
            get 
            {
                try
                {
                    connectToDevice();
                    return motorized;
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    try
                    {
                        FF.Disconnect();
                    }
                    catch { }
                }
            }
        }

        public bool IsOpen
        {
            get
            {
                try
                {
                    connectToDevice();
                    bool ret = false;
                    // A device without a motorized cover always reports closed, because ret stays
                    // false.
                    if (motorized)
                    {
                        ret= FF.IsCoverOpen;
                    }
                    return ret;
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    try
                    {
                        FF.Disconnect();
                    }
                    catch { }
                }
            }
            set
            {
                try
                {
                    connectToDevice();
                    // On a device without a cover, the request is ignored silently. On a motorized
                    // device, the command is sent without waiting for the movement to finish,
                    // unlike closeCover.
                    if (motorized)
                    {
                        if (value)
                        {
                            FF.OpenCover();
                        }
                        else
                        {
                            FF.CloseCover();
                        }
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    try
                    {
                        FF.Disconnect();
                    }
                    catch { }
                }
            }
        }

        public bool Ready
        {
            // Reads only local state and never connects. It is true only when a warm-up is running
            // and more than 15 seconds have passed since lampStartTime.
            get 
            {
                if (lampIsWarmingUp)
                {
                    if (DateTime.Now.Subtract(lampStartTime).TotalSeconds > 15)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public int Brightness
        {
            get
            {
                try
                {
                    connectToDevice();
                    return FF.Brightness;
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    // Unlike the other properties, a Disconnect failure here is not caught, so it
                    // propagates to the caller.
                    FF.Disconnect();
                }
            }
            set
            {
                try
                {
                    connectToDevice();
                    FF.Brightness = value;
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    try
                    {
                        FF.Disconnect();
                    }
                    catch { }
                }
            }
        }

        public string DeviceDescription
        {
            get 
            {
                try
                {
                    connectToDevice();
                    // desc is filled in by the connectToDevice call just above, so it reflects the
                    // device on the currently configured port.
                    return desc;
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    try
                    {
                        FF.Disconnect();
                    }
                    catch { }
                }
            }
        }

        private void connectToDevice()
        {
            // Reload picks up a port saved by another instance or process since the settings were
            // last read.
            Properties.Settings1.Default.Reload();
            string port = Properties.Settings1.Default.ComPort;
            FF.popAADevListUsing(DESCR);
            if (FF.AaDevices != null && FF.AaDevices.Count > 0)
            {
                bool devFound = false;
                // The first device whose ComPort equals the setting is selected. Its index and
                // product ID are stored on the shared FF object for the connect call and the
                // switch below.
                foreach (device dev in FF.AaDevices)
                {
                    if (dev.ComPort == port)
                    {
                        FF.DevIndex = dev.DevIndex;
                        FF.ProdIDNum = dev.AAProdIDNum;
                        desc = dev.AAProdIDName;
                        devFound = true;
                        break;
                    }
                }
                if (!devFound)
                {
                    throw new ApplicationException("A flat-fielder was not found on port " + port);
                }
            }
            else
            {
                throw new ApplicationException("No attached flat-fielders found");
            }

            bool connect = false;
            // Up to five connection attempts are made. A 100 ms sleep follows each failure,
            // including the last, so a total failure takes about half a second before the
            // exception.
            for (int i = 0; i < 5;i++)
            {
                // The assignment inside the condition is intended: connect keeps the result of the
                // last attempt for the check after the loop.
                if (connect = FF.ConnectOnPort(FF.DevIndex))
                {
                    break;
                }
                Thread.Sleep(100);
            }
            if(!connect)
            {
                throw new ApplicationException("Failed to connect to flat-fielder on port " + port);
            }
            
            // The device type is checked after connecting. An unrecognized ID throws while the
            // connection is open, and the caller's finally block then disconnects.
            switch (FF.ProdIDNum)
            {
                case FFID:
                    motorized = true;
                    break;
                case FMID:
                    motorized = false;
                    break;
                case XLID:
                    motorized = false;
                    break;
                case FMLID:
                    motorized = false;
                    break;
                case FMAID:
                    motorized = true;
                    break;
                default:
                    throw new ApplicationException("Flat-fielder device type not recognized. Please contact device manufacturer");
            }
        }

        /// <summary>
        /// Sends the close command and polls every 500 ms for up to 15 s. It throws if the cover is
        /// still not closed after the final check.
        /// </summary>
        private void closeCover()
        {
            FF.CloseCover();
            DateTime start = DateTime.Now;
            while (DateTime.Now.Subtract(start) < new TimeSpan(0,0,15))
            {
                if (FF.IsCoverClosed)
                {
                    break;
                }
                Thread.Sleep(500);
            }
            if (!FF.IsCoverClosed)
            {
                throw new ApplicationException("Device timed out while closing cover");
            }
        }

        private void openCover()
        {
            // Sends the open command and then polls at the same 500 ms interval, within the same
            // 15 s limit as closeCover.
            FF.OpenCover();
            DateTime start = DateTime.Now;
            while (DateTime.Now.Subtract(start) < new TimeSpan(0, 0, 15))
            {
                if (!FF.IsCoverOpen)
                {
                    break;
                }
                Thread.Sleep(500);
            }
            if (FF.IsCoverOpen)
            {
                throw new ApplicationException("Device timed out while opening cover");
            }
        }
    }
}
