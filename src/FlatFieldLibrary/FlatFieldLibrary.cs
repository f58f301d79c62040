/*
 * Drives flat-field panel devices over two links: FTDI D2XX handles to USB devices for the
 * cover-and-light units, and a System.IO.Ports serial port for the XL light. The FTDI path counts
 * and lists attached FTDI devices, pings each one whose description matches to build a list of
 * device entries, and then opens one by serial number. Commands go out as short framed text;
 * replies are polled, read and parsed into cached status fields that the properties return. The XL
 * path opens a named COM port, writes commands and waits for the DataReceived handler to assemble
 * a reply that ends in a line feed. Both paths share a busy flag, a 50 ms timer and its timeout
 * flag, so a command issued while another is pending is refused.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.IO;
using System.Diagnostics;
using FTD2XX_NET;

namespace RalvaLix
{
	/// <summary>
	/// Holds one FTDI handle and one serial port, so at most one flat-field unit and one XL light
	/// are driven at a time; replies from both are parsed into the fields below rather than
	/// returned.
	/// </summary>
	public class FlatFieldLibrary
	{

		#region Attributes

		/// <summary>
		/// Carriage return that ends every command sent on either link.
		/// </summary>
		private char cr = (char)13;
		/// <summary>
		/// Line feed that the DataReceived handler expects at index 7 to treat an XL reply as
		/// complete.
		/// </summary>
		private char lf = (char)10;
		private string nl = Environment.NewLine;
		/// <summary>
		/// Compared with each FTDI device description; only matching devices are probed, plus
		/// FT_PROD_DESCR ones when a scan is run with ping set.
		/// </summary>
		private string AA_PROD_DESCR = "Flat Fielder";
		private string FT_PROD_DESCR = "FT232R USB UART";

		/// <summary>
		/// Last reply text. On the FTDI path it is the whole read buffer; on the XL path it is the
		/// first 7 characters of a complete reply. Both send routines clear it before writing, so
		/// an empty value after a call means no reply arrived.
		/// </summary>
		private string rxdString = String.Empty;
		/// <summary>
		/// XL reply with its final character removed. It is set by the DataReceived handler and
		/// overwritten by waitForRxdXLData, which empties it on timeout.
		/// </summary>
		private string dACResponse = string.Empty;
		/// <summary>
		/// Collects bytes across DataReceived events until waitForRxdXLData empties it, so one
		/// reply may arrive in several pieces.
		/// </summary>
		private StringBuilder strbuf = new StringBuilder();

		/// <summary>
		/// Set by the DataReceived handler once strbuf holds a complete XL reply; the XL wait loop
		/// spins until it or the timeout flag is set.
		/// </summary>
		private bool rxdDataFlag = false;
		/// <summary>
		/// Shared by getResponse and getXLResponse: while set, a new command is not sent and the
		/// call returns false.
		/// </summary>
		private bool busyFlag = false;

		/// <summary>
		/// Fires 50 ms after a wait starts and sets rxdDataTimerTimeoutFlag; it is enabled only
		/// while one of the two wait routines is running.
		/// </summary>
		private System.Timers.Timer rxdDataTimer = new System.Timers.Timer(50);
		private bool rxdDataTimerTimeoutFlag = false;

		private System.Timers.Timer findPortTimer = new System.Timers.Timer(100);

		private string aALibVersion;
		private string fTD2XX_NETVersion = "Not Found";
		private string fTD2XXDLLVersion = "Not Found";

		/// <summary>
		/// Cached status bits written only by parseRxdString for an "S" reply; the Is... properties
		/// re-query before reading them.
		/// </summary>
		private bool isCoverOpen;
		private bool isCoverClosed;
		private bool isCoverMoving;
		private bool isTimeout;
		private bool isLightOn;
		/// <summary>
		/// Written by parseRxdString for a "J" reply and by parseRxdDACString for a "V" reply, so
		/// the FTDI and XL paths overwrite the same value.
		/// </summary>
		private int brightness;
		private string fwVersion;
		/// <summary>
		/// Two-character product number taken from the argument of a ping reply; "00" until a ping
		/// has answered.
		/// </summary>
		private string prodIDNum = "00";
		private string ffComPortName;

		/// <summary>
		/// Used only for the XL light; the flat-field units are reached through ftDevice instead.
		/// </summary>
		private SerialPort serialPort1 = new SerialPort();

		// ftdi attributes
		private int devIndex;
		private FTDI ftDevice;
		private uint ftdiDeviceCount;
		private FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList;
		private FTDI.FT232R_EEPROM_STRUCTURE ftEeprom; // structure to use for FT232R type devices
		/// <summary>
		/// After a scan this holds only the devices that answered a ping. Its indexes are what
		/// ConnectOnPort(int) and sendCmd use through devIndex.
		/// </summary>
		private List<device> aaDevices;

		private bool isLightOn_XL;
		private int brightness_XL;
		private int xLValue;

		#endregion Attributes

		#region Constructor

		/// <summary>
		/// Both timers start disabled and are switched on only inside the wait routines. Version
		/// lookups that fail with FileNotFoundException leave "Not Found" in place.
		/// </summary>
		public FlatFieldLibrary()
		{
			try
			{

				findPortTimer.Enabled = false;
				// Hook up timer events
				rxdDataTimer.Enabled = false;
				// Elapsed only raises the timeout flag; the wait loops poll that flag instead of
				// blocking on the timer.
				rxdDataTimer.Elapsed += new System.Timers.ElapsedEventHandler(rxdDataTimer_Tick);
				serialPort1.DataReceived += new SerialDataReceivedEventHandler(serialPort1_DataReceived);
				initSerialPort();

				// get FF library version
				this.aALibVersion = String.Format("Version {0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

				// get FTDI library versions
				FileVersionInfo fv;
				try
				{
					// A bare file name is resolved against the current directory, not against the
					// application folder.
					fv = FileVersionInfo.GetVersionInfo("FTD2XX_NET.dll");
					this.fTD2XX_NETVersion = fv.FileVersion;
				}
				catch (System.IO.FileNotFoundException) { }
				try
				{
					fv = FileVersionInfo.GetVersionInfo("FTD2XX.dll");
					this.fTD2XXDLLVersion = fv.FileVersion;
				}
				catch (System.IO.FileNotFoundException) { }
			}
			catch (Exception)
			{
				throw;
			}
		}
		#endregion Constructor

		#region Subclasses
		public class rxdDataException : Exception
		{
			public rxdDataException(string Message) : base(Message) { }
		}

		public class serialPortException : Exception
		{
			public serialPortException(string Message) : base(Message) { }
		}

		private enum ProductArray
		{
			/// <summary>
			/// Casting a number that is not listed here to this enum makes ToString return the
			/// digits themselves, so an unknown product still gets a name.
			/// </summary>
			Flip_Flat = 99,
			Flat_Man = 19,
			Flat_Man_XL = 10,
			Flat_Man_L = 15,
			Flip_Mask = 98
		}
		#endregion Subclasses

		#region Properties
		public string AA_PROD_DESC
		{
			get { return AA_PROD_DESCR; }
		}
		public string FT_PROD_DESC
		{
			get { return FT_PROD_DESCR; }
		}
		public string AALibVersion
		{
			get { return aALibVersion; }
		}
		/// <summary>
		/// version of installed FTD2XX_NET.dll  ftd2xx.net
		/// </summary>
		public string FTD2XX_NETVersion
		{
			get { return fTD2XX_NETVersion; }
			set { fTD2XX_NETVersion = value; }
		}
		/// <summary>
		/// version of installed FTD2XX.dll , ftd2xx.dll
		/// </summary>
		public string FTD2XXDLLVersion
		{
			get { return fTD2XXDLLVersion; }
			set { fTD2XXDLLVersion = value; }
		}
		public bool IsCoverOpen
		{
			// Each read sends a fresh "S" query. If the query is refused or times out, the value
			// cached from an earlier reply is returned.
			get { getResponse("S"); return isCoverOpen; }
		}
		public bool IsCoverClosed
		{
			get { getResponse("S"); return isCoverClosed; }
		}
		public bool IsCoverMoving
		{
			get { getResponse("S"); return isCoverMoving; }
		}
		public bool IsTimeout
		{
			get { getResponse("S"); return isTimeout; }
		}
		public bool IsLightOn
		{
			get { getResponse("S"); return isLightOn; }
		}
		public int Brightness
		{
			get { getResponse("J"); return brightness; }
			// The value is stored first and then sent as a "B" command. setBrightness pads it to
			// three digits and caps it at 255.
			set { brightness = value; setBrightness(Convert.ToString(brightness)); }
		}
		public string FwVersion
		{
			get
			{
				// The reply's three-character value is dotted after its first and second
				// characters, so "123" becomes "1.23" and then "1.2.3".
				getResponse("V");
				if (fwVersion != string.Empty && fwVersion != null)
				{
					char[] periods = { '.' };
					StringBuilder sb = new StringBuilder(fwVersion);
					sb.Insert(1, periods, 0, 1);
					sb.Insert(3, periods, 0, 1);
					fwVersion = sb.ToString();
				}
				return fwVersion;
			}
		}
		public string FfComPortName
		{
			get { return ffComPortName; }
			set { ffComPortName = value; }
		}
		public int DevIndex
		{
			get { return devIndex; }
			set { devIndex = value; }
		}

		public FTDI FtDevice
		{
			get
			{
				// Created on first use, so every FTDI call below shares one handle whether or not
				// a device is open.
				if (this.ftDevice == null)
				{
					ftDevice = new FTDI();
				}
				return ftDevice;
			}
		}
		public uint FtdiDeviceCount
		{
			get { return ftdiDeviceCount; }
			set { ftdiDeviceCount = value; }
		}
		public FTDI.FT_DEVICE_INFO_NODE[] FtdiDeviceList
		{
			get { return ftdiDeviceList; }
			set { ftdiDeviceList = value; }
		}
		public FTDI.FT232R_EEPROM_STRUCTURE FtEeprom
		{
			get { return ftEeprom; }
			set { ftEeprom = value; }
		}
		public string ProdIDNum
		{
			get { return prodIDNum; }
			set { prodIDNum = value; }
		}
		public List<device> AaDevices
		{
			get { return aaDevices; }
			set { aaDevices = value; }
		}
		public bool IsLightOn_XL
		{
			get
			{
				// The XL "V" reply is parsed from its fourth character on. A reply whose number is
				// zero, or that is too short or fails to parse, reports off.
				isLightOn_XL = false;
				int val = 0;

				getXLResponse("V");
				int.TryParse(dACResponse.Length > 3 ? dACResponse.Substring(3, dACResponse.Length - 3) : string.Empty, out val);
				if (val != 0)
				{
					isLightOn_XL = true;
				}
				return isLightOn_XL;
			}
		}
		public int Brightness_XL
		{
			get { return brightness_XL; }
			set { brightness_XL = value; }
		}
		public int XLValue
		{
			get
			{
				int val = 0;

				getXLResponse("V");
				// Returns the raw DAC setting from the reply; 0 when the reply is missing or does
				// not parse.
				int.TryParse(dACResponse.Length > 3 ? dACResponse.Substring(3, dACResponse.Length - 3) : string.Empty, out val);
				xLValue = val;
				return xLValue;
			}
		}

		#endregion Properties

		#region Methods

		#region FTDI Routines
		/// <summary>
		/// Reads into a fresh structure held in ftEeprom, so a later writeFtdiEEProm writes back
		/// whatever the caller changes in FtEeprom.
		/// </summary>
		public FTDI.FT_STATUS readFtdiEEProm(FTDI dev)
		{
			FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OK;

			try
			{
				ftEeprom = new FTDI.FT232R_EEPROM_STRUCTURE();
				status = dev.ReadFT232REEPROM(ftEeprom);
			}
			catch (FTDI.FT_EXCEPTION ex)
			{
				throw ex;
			}
			return status;
		}
		public FTD2XX_NET.FTDI.FT_STATUS writeFtdiEEProm(FTDI dev)
		{
			FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OK;
			try
			{
				status = dev.WriteFT232REEPROM(ftEeprom);
			}
			catch (FTDI.FT_EXCEPTION ex)
			{
				throw ex;
			}
			return status;
		}
		public FTDI.FT_STATUS getNumFTDevices()
		{
			// The driver writes the count straight into ftdiDeviceCount, which popFTDevList then
			// uses to size its array.
			FTDI.FT_STATUS status = FtDevice.GetNumberOfDevices(ref ftdiDeviceCount);
			return status;
		}

		public FTDI.FT_STATUS popFTDevList()
		{
			FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;

			// With a count of zero nothing is listed and FT_DEVICE_NOT_FOUND is returned, leaving
			// any earlier list in place.
			if (this.ftdiDeviceCount > 0)
			{
				ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount];
				// Populate our device list
				status = FtDevice.GetDeviceList(ftdiDeviceList);
				if (status != FTDI.FT_STATUS.FT_OK)
				{
					return status;
				}
				// Every FTDI device is listed here unfiltered; popAADevListUsing narrows the list
				// down afterwards.
				aaDevices = new List<device>();
				foreach (FTDI.FT_DEVICE_INFO_NODE dev in this.ftdiDeviceList)
				{
					device d = new device();
					d.DevID = dev.ID.ToString();
					d.ProdSerialNumber = dev.SerialNumber;
					d.ProdDescr = dev.Description;
					aaDevices.Add(d);  // devices with an embedded serial number
				}
			}
			return status;
		}
		public FTD2XX_NET.FTDI.FT_STATUS popAADevListUsing(bool ping)
		{
			string port = string.Empty;
			device tdev = new device();
			List<device> tmplist = new List<device>();

			int index = 0;
			FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OK;

			status = getNumFTDevices();
			if (status != FTDI.FT_STATUS.FT_OK)
			{

				// No of FT devices on USB
				return status;
			}
			status = popFTDevList();  // retrieve device list from usb
			if (status != FTDI.FT_STATUS.FT_OK)
			{
				return status;
			}

			if (this.AaDevices != null)
			{
				for (int i = 0; i < this.AaDevices.Count; i++)
				{
					tdev = AaDevices[i];
					// The ping flag widens the match to generic FT232R boards, which are kept only
					// if they answer a ping.
					if (tdev.ProdDescr == AA_PROD_DESC || (ping && tdev.ProdDescr == FT_PROD_DESC))
					{
						try
						{
							status = FtDevice.OpenBySerialNumber(tdev.ProdSerialNumber);
							if (status != FTDI.FT_STATUS.FT_OK)
							{
								continue;  // cannot open device so move to next in list
							}
							// get the comport that the ftdi driver attaches to the device
							status = FtDevice.GetCOMPort(out port);
							if (status != FTDI.FT_STATUS.FT_OK)
							{
								continue;
							}
							tdev.ComPort = port;
							// Pause after the port is opened, before the first ping is written.
							System.Threading.Thread.Sleep(100);
							// The ping reply sets prodIDNum. For example, an argument of "99"
							// becomes the name "Flip_Flat" and "19" becomes "Flat_Man". DevIndex
							// counts only the devices that answered, starting at 0.
							if (isFFHere() == true)
							{
								// interrogate the device for type and add to list
								tdev.AAProdIDNum = prodIDNum;
								tdev.DevIndex = index++;
								tdev.AAProdIDName = ((ProductArray)int.Parse(tdev.AAProdIDNum)).ToString();
								tmplist.Add(tdev);
							}
						}
						catch (Exception ex)
						{
							throw ex;
						}
						FtDevice.Close();
					}
				}
				AaDevices.Clear();
				// The probed list replaces the full FTDI list, so indexes into AaDevices now refer
				// to responders only.
				AaDevices = tmplist;
			}
			if (AaDevices.Count == 0)
			{
				status = FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;
			}
			return status;
		}
		#endregion FTDI Routines


		#region Open Device Routines
		public bool OpenCover()
		{
			bool retVal = true;

			// Each of these one-letter commands is padded to four characters by sendCmd, for
			// example "O" is sent as ">O000" and a carriage return. The result is false if another
			// command is pending, if the reply times out, or if its letter is unknown.
			retVal = getResponse("O") == true ? true : false;
			return retVal;
		}
		public bool CloseCover()
		{
			bool retVal = true;

			retVal = getResponse("C") == true ? true : false;
			return retVal;
		}
		public bool TurnLightOn()
		{
			bool retVal = true;

			retVal = getResponse("L") == true ? true : false;
			return retVal;
		}
		public bool TurnLightOff()
		{
			bool retVal = true;

			retVal = getResponse("D") == true ? true : false;
			return retVal;
		}
		public bool Halt()
		{
			bool retVal = true;

			retVal = getResponse("H") == true ? true : false;
			return retVal;
		}
		public bool Resume()
		{
			bool retVal = true;

			retVal = getResponse("R") == true ? true : false;
			return retVal;
		}
		public bool Ping()
		{
			bool retVal = true;

			retVal = getResponse("P") == true ? true : false;
			return retVal;
		}
		public bool ConnectOnPort(int listIndex)
		{
			bool retVal = false;
			FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OK;
			string serialNum = String.Empty;

			// devIndex is stored even when listIndex is out of range; in that case nothing is
			// opened and false is returned.
			this.devIndex = listIndex;
			if (listIndex >= 0 && listIndex < this.aaDevices.Count)
			{
				serialNum = this.aaDevices[listIndex].ProdSerialNumber;
				status = FtDevice.OpenBySerialNumber(serialNum);
				if (status == FTDI.FT_STATUS.FT_OK)
				{
					retVal = true;
				}
			}
			return retVal;
		}
		public bool ConnectOnPort(string comport)
		{
			bool retVal = false;
			FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OK;
			string serialNum = String.Empty;

			// "3" and "com3" both become "COM3"; any text starting with "C" is used as it stands.
			comport = comport.ToUpper();
			if (!comport.StartsWith("C"))
			{
				comport = "COM" + comport;
			}
			// The rescan probes only devices described as the flat fielder and closes each one
			// afterwards, so the match found below is reopened by serial number.
			popAADevListUsing(false);  // open by comport name
			if (aaDevices != null)
			{
				foreach (device dev in this.AaDevices)
				{
					if ( dev.ComPort == comport )
					{
						serialNum = dev.ProdSerialNumber;
						this.prodIDNum = dev.AAProdIDNum;
						status = FtDevice.OpenBySerialNumber(serialNum);
						if (status == FTDI.FT_STATUS.FT_OK)
						{
							retVal = true;
						}
					}
				}
			}

			return retVal;
		}

		public bool Disconnect()
		{
			bool retVal = true;

			try
			{
				// Close errors are swallowed and the result is always true.
				FtDevice.Close();
			}
			catch (Exception) { }
			return retVal;
		}

		private void ControlRTS(bool low)
		{
			if (low)
			{
				// RtsEnable is set before the handshake mode, and cleared only after the handshake
				// is back to None, because SerialPort refuses RtsEnable changes while RTS
				// handshaking is active.
				serialPort1.RtsEnable = true;
				serialPort1.Handshake = Handshake.RequestToSend;
			}
			else
			{
				serialPort1.Handshake = Handshake.None;
				serialPort1.RtsEnable = false;
			}
		}
		#endregion Open Device Routines

		#region DAC Routines
		public bool TurnOn_XL()
		{
			int val = 0;
			double temp = 0.0;
			// Brightness 1 to 254 maps linearly to DAC values 350 to 800: x is 450/253 ≈ 1.7787
			// and y is about 348.22, so 1 gives 350, 128 gives 576 and 254 gives 800. 0 gives 0
			// and 255 jumps to 1000.
			double ldiff = 800, mdiff = 350;
			double x = (ldiff - mdiff) / 253;
			double y = (mdiff-x);

			if (Brightness_XL == 0)
			{
				temp = 0;
			}
			else if (Brightness_XL == 255)
			{
				temp = 1000;
			}
			else
			{
				temp = (Brightness_XL * x) + y;
			}

			val = (int)Math.Round(temp);
			// Clamps values outside 0 to 1000, such as a Brightness_XL above 255 or below 0.
			if (val > 1000) val = 1000;
			if (val < 0) val = 0;
			// sendXLCmd pads the value to four digits, so 350 goes out as "AVA0350" and a carriage
			// return. The reply status is ignored and true is always returned.
			getXLResponse("V" + val);
			return true;
		}

		public bool TurnOff_XL()
		{
			return getXLResponse("V0000");
		}

		public bool ConnectToXL(string portName)
		{
			bool isXLLightConnected = false;
			// Only a leading "C" or "c" is checked: "5" becomes "COM5", and other text is used as
			// it stands.
			if (!portName.StartsWith("C") && !portName.StartsWith("c"))
			{
				portName = "COM" + portName;
			}
			try
			{
				isXLLightConnected = isXLHere(portName);
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return isXLLightConnected;
		}

		#endregion DAC Routines

		#region FFControl Send/Receive Routines
		private bool getResponse(string cmd)
		{
			bool retVal = true;

			try
			{
				// Refuses the command instead of queuing it when another FTDI or XL exchange is
				// already in progress.
				if (!this.busyFlag)
				{
					busyFlag = true;
					if (sendCmd(cmd))
					{
						retVal = waitForRxData();  // wait here until timer expires
					}
					busyFlag = false;
				}
				else
				{
					retVal = false;
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
			return retVal;
		}


		private bool setBrightness(string brt)
		{
			bool tRetVal = true;

			// Pads to three digits ("7" becomes "007" and "42" becomes "042"), then caps anything
			// above 255, so "300" is sent as "B255".
			if (brt.Length == 1)
			{
				brt = "00" + brt;
			}
			if (brt.Length == 2)
			{
				brt = "0" + brt;
			}
			if (Convert.ToInt16(brt) > 255)
			{
				brt = "255";
			}
			tRetVal = getResponse("B" + brt);
			return tRetVal;
		}

		/// <summary>
		/// sets serial settings to 9600 baud, no parity, 8 data bits, 1 stop bit, no flow control
		/// </summary>
		/// <param name="dev"></param>
		/// <param name="index"></param>
		/// <returns></returns>
		public FTDI.FT_STATUS setSerialParams(FTDI dev, uint index)
		{
			FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

			// Applies 9600 baud, 8 data bits, 1 stop bit, no parity and no flow control, stopping
			// at the first step that fails and returning its status. The XON/XOFF characters are
			// passed but unused with FT_FLOW_NONE.
			ftStatus = dev.SetBaudRate(9600);
			if (ftStatus != FTDI.FT_STATUS.FT_OK)
			{
				return ftStatus;
			}
			ftStatus = dev.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1,
												 FTDI.FT_PARITY.FT_PARITY_NONE);
			if (ftStatus != FTDI.FT_STATUS.FT_OK)
			{
				return ftStatus;
			}
			ftStatus = dev.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0x11, 0x13);
			if (ftStatus != FTDI.FT_STATUS.FT_OK)
			{
				return ftStatus;
			}
			// 5000 ms read timeout; a write timeout of 0.
			ftStatus = dev.SetTimeouts(5000, 0);
			if (ftStatus != FTDI.FT_STATUS.FT_OK)
			{
				return ftStatus;
			}
			return ftStatus;
		}
        /// <summary>
        /// sets the ftdi device bits to output mode
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="index"></param>
        /// <param name="gpBits"></param>
        /// <returns></returns>
		private FTDI.FT_STATUS ftGPIO(FTDI dev, uint index, uint gpBits)
		{
			FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

			// The upper nibble marks all four CBUS pins as outputs and the lower nibble gives
			// their levels, so gpBits 0x15 is masked to 0x05 and gives 0xF5. Mode 0x20 is FTDI's
			// CBUS bit-bang mode.
			byte bitmode = 0xF0;
			gpBits &= 0x0F;
			byte bPins = (byte)(bitmode | gpBits);

			ftStatus = dev.SetBitMode(bPins, 0x20);
			if (ftStatus != FTDI.FT_STATUS.FT_OK)
			{
				return ftStatus;
			}
			return ftStatus;
		}

		private bool waitForRxData()
		{
			uint numBytesToRead = 0;
			// A flat-field reply is taken as complete once at least 8 bytes are queued;
			// parseRxdString reads characters 0 to 6.
			int ffMinMsgLen = 8;
			FTDI.FT_STATUS aaStatus = FTDI.FT_STATUS.FT_OK;

			rxdDataTimer.Enabled = true;
			rxdDataTimerTimeoutFlag = false;
			// Busy-polls the driver's receive queue until 8 bytes are waiting or the 50 ms timer
			// has fired once.
			do
			{
				aaStatus = this.FtDevice.GetRxBytesAvailable(ref numBytesToRead);
				if (aaStatus != FTDI.FT_STATUS.FT_OK)
				{
					return false;
				}
			} while (numBytesToRead < ffMinMsgLen && rxdDataTimerTimeoutFlag == false);
			rxdDataTimer.Enabled = false;
			if (rxdDataTimerTimeoutFlag == true)
			{
				return false;
			}

			// check the received string
			string result = string.Empty;
			uint numRead = 0;

			// Reads every byte that is queued, so extra bytes beyond 8 end up in rxdString too.
			aaStatus = this.FtDevice.Read(out result, numBytesToRead, ref numRead);
			if (aaStatus != FTDI.FT_STATUS.FT_OK)
			{
				return false;
			}
			rxdString = result;

			aaStatus = parseRxdString(rxdString);
			if (aaStatus != FTDI.FT_STATUS.FT_OK)
			{
				return false;
			}
			return true;
		}

		private void initSerialPort()
		{
			try
			{
				serialPort1.BaudRate = 9600;
				serialPort1.DataBits = 8;
				serialPort1.Parity = Parity.None;
				serialPort1.StopBits = StopBits.One;
				// A threshold of 1 raises DataReceived for each arriving byte, which is why the
				// handler has to collect the reply in strbuf.
				serialPort1.ReceivedBytesThreshold = 1;
				serialPort1.WriteTimeout = 1000;
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Send a command to the device via USB
		/// </summary>
		/// <param name="cmd"></param>
		/// <returns></returns>
		private bool sendCmd(string cmd)
		{
			// Single-letter commands get "000" as their argument, so every command carries four
			// characters between ">" and the carriage return, for example ">B128" and a carriage
			// return.
			if (cmd.Length == 1) // Commands without paramters
			{
				cmd = cmd + "000"; // Pad with zeros
			}

			string cmdstr = ">" + cmd + cr;
			char[] ch = cmdstr.ToCharArray();
			int cmdlen = ch.Length;
			uint bytesWrtn = 0;

			rxdDataTimer.Enabled = false;
			rxdString = string.Empty;

			bool retVal = false;
			string response = string.Empty;
			FTDI.FT_STATUS aaStatus = FTDI.FT_STATUS.FT_OK;
			string serialNum;

			try
			{
				serialNum = this.aaDevices[this.devIndex].ProdSerialNumber;
				aaStatus = FtDevice.Write(cmdstr, cmdlen, ref bytesWrtn);
				if (aaStatus == FTDI.FT_STATUS.FT_OK)
				{
					retVal = true;
				}
			}
			catch (Exception ex)
			{
				// Clears the busy flag before rethrowing; otherwise every later command would be
				// refused.
				busyFlag = false;
				throw ex;
			}
			return retVal;
		}
		/// <summary>
		/// Handle response from device
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			// This runs on a serial-port worker thread and re-evaluates the whole of strbuf each
			// time, so the flag is set only when index 7 of the collected text is a line feed.
			rxdDataFlag = false;
			rxdString = string.Empty;

			try
			{
				int bytesinbuf = serialPort1.BytesToRead;

				if (bytesinbuf > 0)
				{
					for (int i = 0; i < bytesinbuf; i++)
					{
						strbuf.Append(Convert.ToChar(serialPort1.ReadByte()));
					}
					if (strbuf.ToString().Length > 7)
					{
						if (strbuf.ToString()[7] == lf)
						{
							rxdString = (strbuf.ToString()).Substring(0, 7);
							rxdDataFlag = true;
						}
					}
					// Updated on every chunk, even a partial one, by dropping the last character
					// collected so far.
					dACResponse = strbuf.ToString().Substring(0, strbuf.Length - 1);
				}
			}
			catch (Exception)
			{ }
		}
		public bool isFFHere()
		{
			FTDI.FT_STATUS status = FTDI.FT_STATUS.FT_OK;
			bool isFFConnected = false;

			try
			{
				getResponse("P");
			}
			catch (Exception ex)
			{
				throw ex;
			}
			// Passes only when the last reply starts with "*P". A timed-out ping leaves rxdString
			// empty, because sendCmd cleared it before writing.
			if ((rxdString != string.Empty) && (rxdString.Substring(0, 2) == "*P") &&
				(status == FTDI.FT_STATUS.FT_OK))
			{
				isFFConnected = true;
			}
			return isFFConnected;  // should be true
		}
		private FTDI.FT_STATUS parseRxdString(string rxdStr)
		{
			FTDI.FT_STATUS retVal = FTDI.FT_STATUS.FT_OK;
			string thisCmd = string.Empty;
			string thisArgument = string.Empty;

			if (rxdStr != string.Empty)
			{
				// Layout of a reply: index 1 is the command letter, indexes 2 to 3 are the
				// argument and indexes 4 to 6 are the value.
				thisArgument = rxdStr.Substring(2, 2);  // upper argument byte
				thisCmd = rxdStr.Substring(4, 3);
				switch (rxdStr.Substring(1, 1))
				{
					case "B":
						break;
					case "O":
						break;
					case "C":
						break;
					case "L":
						break;
					case "D":
						break;
					case "H":
						break;
					case "V":
						fwVersion = thisCmd;
						break;
					// Value digits read right to left: the third gives the cover state (0 none, 1
					// closed, 2 open, 3 timeout), the second gives the light and the first gives
					// motion. For example "012" means not moving, light on, cover open.
					case "S":
						switch (thisCmd[2])
						{
							case '0':
								isTimeout = false;
								isCoverOpen = false;
								isCoverClosed = false;
								break;
							case '1':
								isCoverOpen = false;
								isCoverClosed = true;
								isTimeout = false;
								break;
							case '2':
								isCoverOpen = true;
								isCoverClosed = false;
								isTimeout = false;
								break;
							case '3':
								isTimeout = true;
								isCoverOpen = false;
								isCoverClosed = false;
								break;
						}
						switch (thisCmd[1])
						{
							case '1':
								isLightOn = true;
								break;
							case '0':
								isLightOn = false;
								break;
						}
						switch (thisCmd[0])
						{
							case '1':
								isCoverMoving = true;
								break;
							case '0':
								isCoverMoving = false;
								break;
						}
						break;
					case "P":
						this.prodIDNum = thisArgument;
						break;
					case "J":
						// A value that fails to parse sets brightness to 0.
						int.TryParse(thisCmd, out this.brightness);
						break;
					// An unknown command letter makes waitForRxData return false even though a
					// reply was read.
					default:
						retVal = FTDI.FT_STATUS.FT_OTHER_ERROR;
						break;
				}
			}
			else
			{
				retVal = FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND;
			}
			return retVal;
		}

		private void serialPort1_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
		{
			throw new serialPortException("Serial Port Error");
		}
		#endregion FFControl Send/Receive Routines

		#region XLControl Routines
		private bool getXLResponse(string cmd)
		{
			bool retVal = false;
			if (!busyFlag)
			{
				busyFlag = true;
				if (sendXLCmd(cmd))
				{
					retVal = waitForRxdXLData();
				}
				busyFlag = false;
			}
			return retVal;
		}
		private bool waitForRxdXLData()
		{
			bool retVal = false;

			rxdDataTimer.Enabled = true;
			rxdDataTimerTimeoutFlag = false;
			// Yields the thread until the DataReceived handler completes a reply or the timer
			// fires; there is no other exit.
			while (!rxdDataFlag && !rxdDataTimerTimeoutFlag)
			{
				System.Threading.Thread.Sleep(0);
			}
			rxdDataTimer.Enabled = false;
			if (!rxdDataTimerTimeoutFlag)
			{
				// Rebuilds the response from the full buffer, then clears the buffer so the next
				// command starts empty.
				dACResponse = (strbuf.ToString()).Substring(0, strbuf.Length - 1);
			}
			else
			{
				dACResponse = string.Empty;
			}
			rxdDataFlag = false;
			strbuf.Remove(0, strbuf.Length);

			retVal = parseRxdDACString(dACResponse);
			return retVal;
		}
		private bool sendXLCmd(string cmd)
		{
			// Frames a command as "A", then the letter, then an optional data letter, then the
			// argument, then a carriage return. For example "X" becomes "AX1" and "V5" becomes
			// "AVA0005". Other letters pass their argument unchanged.
			string cmdstr = "A";
			string tCmd = cmd.Substring(0, 1);
			string tDat = String.Empty;
			string tArg = String.Empty;

			if (cmd.Length > 1)
			{
				tArg = cmd.Substring(1, cmd.Length - 1);
			}

			switch (cmd.Substring(0, 1))
			{
				case "V":
					if (tArg.Length == 1)
					{
						tArg = "000" + tArg;
					}
					else if (tArg.Length == 2)
					{
						tArg = "00" + tArg;
					}
					else if (tArg.Length == 3)
					{
						tArg = "0" + tArg;
					}
					tDat = "A";
					break;

				case "X":
					tDat = "";
					tArg = "1";
					break;
			}

			string cmdString = cmdstr + tCmd + tDat + tArg + cr;
			char[] ch = cmdString.ToCharArray();
			int cmdlen = ch.Length;

			rxdDataTimer.Enabled = false;
			rxdString = string.Empty;

			bool retVal = false;
			try
			{
				// Drops stale input so that the next reply collected belongs to this command.
				serialPort1.DiscardInBuffer();
				serialPort1.Write(ch, 0, cmdlen);
				retVal = true;
			}
			catch (Exception)
			{
				busyFlag = false;
				throw;
			}
			return retVal;
		}
		private bool isXLHere(string comName)
		{
			bool isXLLightConnected = false;
			try
			{
				serialPort1.PortName = comName;
				serialPort1.Open();

				getXLResponse("X");
			}
			catch (Exception ex)
			{
				throw ex;
			}
			// The port stays open only when the reply's second and third characters are "X1"; any
			// other reply closes it again.
			if (dACResponse != string.Empty && (dACResponse.Substring(1, 2) == "X1"))
			{
				isXLLightConnected = true;
				this.ffComPortName = comName;
			}
			else
			{
				try {
					if (serialPort1.IsOpen) {
						serialPort1.Close();
					}
				} catch ( Exception ex )  {
					throw ex;
				}
			}
			return isXLLightConnected;
		}
		private bool parseRxdDACString(string rxdStr)
		{
			bool retVal = true;
			if (rxdStr != string.Empty)
			{
				switch (rxdStr.Substring(1, 1))
				{
					case "X":
						// A probe reply counts as success only when its third character is "1".
						if ((rxdStr.Substring(2, 1) != "1"))
						{
							retVal = false;
						}
						break;
					case "V":
						// A "V" reply stores its number from the fourth character on in the shared
						// brightness field, not in brightness_XL.
						int.TryParse(rxdStr.Substring(3, rxdStr.Length - 3), out this.brightness);
						break;
					default:
						retVal = false;
						break;
				}
			}
			else
			{
				retVal = false;
			}
			return retVal;
		}
		private void rxdDataTimer_Tick(object Sender, EventArgs e)
		{
			// Only raises the flag; the wait loops notice it and disable the timer.
			rxdDataTimerTimeoutFlag = true;
		}
		#endregion XLControl Routines

		#endregion Methods

	}
    /// <summary>
    /// ftdi device that contains a serial number. this class needed as some devices do
    /// not have serial numbers (generate a number when plugged in) so will be ignored
    /// 
    /// the list of devices must be searched by querying the product id on each port
    /// </summary>
	public class device // FTDI devices that have a permanent serial number
	{
		/// <summary>
		/// Position among the devices that answered a ping, assigned in order by popAADevListUsing.
		/// </summary>
		private int devIndex;  

		private string devID;
		/// <summary>
		/// Product number copied from the ping reply; AAProdIDName is its ProductArray name.
		/// </summary>
		private string aaProdIDNum;
		private string aaProdIDName;
        /// <summary>
        /// COM port name that the FTDI driver reports for this device, compared by
        /// ConnectOnPort(string).
        /// </summary>
        private string comPort;
        private string prodDescr;
        /// <summary>
        /// Key passed to OpenBySerialNumber whenever this device is opened.
        /// </summary>
        private string prodSerialNumber;

        /// <summary>
        /// This constructor with known params allows them to be read only.
        /// Otherwise determined later when ping is sent
        /// </summary>
        /// <param name="prodSN"></param>
        public device(string prodSN)
		{
            this.prodSerialNumber = prodSN;
        }
        /// <summary>
        /// this constructor used when not all params are known; 
        /// the settable attributes can be filled in later
        /// </summary>
        public device()
        {
        }
		public int DevIndex
		{
			get { return this.devIndex; }
			set { devIndex = value; }
		}
		public string DevID
		{
			get { return devID; }
			set { devID = value; }
		}
		public string AAProdIDNum
		{
			get { return aaProdIDNum; }
			set { aaProdIDNum = value; }
		}
		public string AAProdIDName
		{
			get { return aaProdIDName; }
			set { aaProdIDName = value; }
		}
		public string ComPort
		{
			get { return comPort; }
			set { comPort = value; }
		}
		public string ProdDescr
		{
			get { return prodDescr; }
			set { prodDescr = value; }
		}
		public string ProdSerialNumber
		{
			get { return prodSerialNumber; }
			set { prodSerialNumber = value; }
		}
	}
}
