// Stand-in for FTDI's managed D2XX wrapper (FTD2XX_NET.dll) and the USB devices behind it,
// with only the members that FlatFieldLibrary calls. The attached devices come from the
// environment variable FTD2XX_DEVICES: comma-separated COMn=ID entries, ID the product id that
// the flat-fielder reports (99 Flip-Flat, 98 Flip-Mask, 19 Flat-Man, 15 Flat-Man L, 10 Flat-Man XL);
// an entry with no ID is a plain FT232R cable that never answers. A device's state lasts as long
// as the process.
using System;
using System.Collections.Generic;
using System.Text;

namespace FTD2XX_NET
{
	public class FTDI
	{
		public enum FT_STATUS
		{
			FT_OK,
			FT_DEVICE_NOT_FOUND,
			FT_DEVICE_NOT_OPENED,
			FT_OTHER_ERROR
		}

		public static class FT_DATA_BITS
		{
			public const byte FT_BITS_8 = 8;
		}

		public static class FT_STOP_BITS
		{
			public const byte FT_STOP_BITS_1 = 0;
		}

		public static class FT_PARITY
		{
			public const byte FT_PARITY_NONE = 0;
		}

		public static class FT_FLOW_CONTROL
		{
			public const ushort FT_FLOW_NONE = 0;
		}

		public class FT_DEVICE_INFO_NODE
		{
			public uint ID;
			public string SerialNumber;
			public string Description;
		}

		public class FT232R_EEPROM_STRUCTURE
		{
			public string Description;
			public string SerialNumber;
		}

		public class FT_EXCEPTION : Exception
		{
			public FT_EXCEPTION(string message) : base(message) { }
		}

		private class Device
		{
			public string ComPort;
			public string ProductId;
			public string Description;
			public string SerialNumber;
			public char Cover;
			public char Light = '0';
			public int Brightness;
			public StringBuilder Output = new StringBuilder();
		}

		private static List<Device> devices;
		private Device open;

		private FT_STATUS Opened
		{
			get { return open == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK; }
		}

		private static List<Device> Devices
		{
			get
			{
				if (devices == null)
				{
					devices = new List<Device>();
					string list = Environment.GetEnvironmentVariable("FTD2XX_DEVICES") ?? string.Empty;
					foreach (string entry in list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
					{
						string[] parts = entry.Split('=');
						Device d = new Device();
						d.ComPort = parts[0].ToUpper();
						d.ProductId = parts.Length > 1 ? parts[1] : string.Empty;
						d.Description = d.ProductId == string.Empty ? "FT232R USB UART" : "Flat Fielder";
						d.SerialNumber = "MN" + (devices.Count + 1).ToString("D6");
						d.Cover = d.ProductId == "99" || d.ProductId == "98" ? '1' : '0';
						devices.Add(d);
					}
				}
				return devices;
			}
		}

		public FT_STATUS GetNumberOfDevices(ref uint devcount)
		{
			devcount = (uint)Devices.Count;
			return FT_STATUS.FT_OK;
		}

		/// <summary>
		/// Fills only ID, serial number and description of each node, whereas the real wrapper also
		/// sets flags, type, location id and handle.
		/// </summary>
		public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
		{
			for (int i = 0; i < devicelist.Length && i < Devices.Count; i++)
			{
				devicelist[i] = new FT_DEVICE_INFO_NODE();
				devicelist[i].ID = 0x04036001;
				devicelist[i].SerialNumber = Devices[i].SerialNumber;
				devicelist[i].Description = Devices[i].Description;
			}
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS OpenBySerialNumber(string serialnumber)
		{
			open = Devices.Find(d => d.SerialNumber == serialnumber);
			return open == null ? FT_STATUS.FT_DEVICE_NOT_FOUND : FT_STATUS.FT_OK;
		}

		public FT_STATUS Close()
		{
			open = null;
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS GetCOMPort(out string ComPortName)
		{
			ComPortName = open == null ? string.Empty : open.ComPort;
			return Opened;
		}

		public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
		{
			if (open == null)
			{
				return FT_STATUS.FT_DEVICE_NOT_OPENED;
			}
			ee232r.Description = open.Description;
			ee232r.SerialNumber = open.SerialNumber;
			return FT_STATUS.FT_OK;
		}

		/// <summary>
		/// Changes only this process's in-memory record of the device, unlike the real call, which
		/// writes the chip's EEPROM.
		/// </summary>
		public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE ee232r)
		{
			if (open == null)
			{
				return FT_STATUS.FT_DEVICE_NOT_OPENED;
			}
			open.Description = ee232r.Description;
			open.SerialNumber = ee232r.SerialNumber;
			return FT_STATUS.FT_OK;
		}

		/// <summary>
		/// This setter and the four after it ignore their arguments and report only whether a
		/// device is open, whereas the real wrapper applies the settings to the chip.
		/// </summary>
		public FT_STATUS SetBaudRate(uint BaudRate)
		{
			return Opened;
		}

		public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
		{
			return Opened;
		}

		public FT_STATUS SetFlowControl(ushort FlowControl, byte Xon, byte Xoff)
		{
			return Opened;
		}

		public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout)
		{
			return Opened;
		}

		public FT_STATUS SetBitMode(byte Mask, byte BitMode)
		{
			return Opened;
		}

		public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
		{
			if (open == null)
			{
				return FT_STATUS.FT_DEVICE_NOT_OPENED;
			}
			RxQueue = (uint)open.Output.Length;
			return FT_STATUS.FT_OK;
		}

		/// <summary>
		/// Returns at once with whatever is buffered, possibly fewer bytes than asked, where the
		/// real wrapper waits up to the read timeout for numBytesToRead bytes.
		/// </summary>
		public FT_STATUS Read(out string dataBuffer, uint numBytesToRead, ref uint numBytesRead)
		{
			dataBuffer = string.Empty;
			if (open == null)
			{
				return FT_STATUS.FT_DEVICE_NOT_OPENED;
			}
			numBytesRead = Math.Min(numBytesToRead, (uint)open.Output.Length);
			dataBuffer = open.Output.ToString(0, (int)numBytesRead);
			open.Output.Remove(0, (int)numBytesRead);
			return FT_STATUS.FT_OK;
		}

		/// <summary>
		/// The device takes a command ">" letter, 3 characters, CR and answers "*", the letter,
		/// its product id, 3 characters, LF.
		/// </summary>
		public FT_STATUS Write(string dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
		{
			if (open == null)
			{
				return FT_STATUS.FT_DEVICE_NOT_OPENED;
			}
			numBytesWritten = (uint)numBytesToWrite;
			string cmd = dataBuffer.Substring(0, numBytesToWrite);
			if (open.ProductId == string.Empty || cmd.Length < 6 || cmd[0] != '>' || cmd[5] != '\r')
			{
				return FT_STATUS.FT_OK;
			}
			bool motorized = open.Cover != '0';
			string value = "000";
			switch (cmd[1])
			{
				case 'P':
				case 'H':
				case 'R':
					break;
				case 'S':
					value = "0" + open.Light + open.Cover;
					break;
				case 'B':
					int.TryParse(cmd.Substring(2, 3), out open.Brightness);
					value = open.Brightness.ToString("D3");
					break;
				case 'J':
					value = open.Brightness.ToString("D3");
					break;
				case 'V':
					value = "213";
					break;
				case 'O':
					open.Cover = motorized ? '2' : open.Cover;
					break;
				case 'C':
					open.Cover = motorized ? '1' : open.Cover;
					break;
				case 'L':
					open.Light = '1';
					break;
				case 'D':
					open.Light = '0';
					break;
				default:
					return FT_STATUS.FT_OK;
			}
			open.Output.Append("*" + cmd[1] + open.ProductId.PadLeft(2, '0') + value + "\n");
			return FT_STATUS.FT_OK;
		}
	}
}
