using System;
using RalvaLix;

// FlatFieldLibrary as a library: a flat-fielder by COM port name (first argument), then a Flat-Man XL on a serial port (second argument).
FlatFieldLibrary library = new FlatFieldLibrary();
bool connected = library.ConnectOnPort(args[0]);
Console.WriteLine("ConnectOnPort: " + connected);
if (connected)
{
    library.readFtdiEEProm(library.FtDevice);
    Console.WriteLine("EEPROM description: " + library.FtEeprom.Description);
    Console.WriteLine("FwVersion: " + library.FwVersion);
    library.Disconnect();
}

FlatFieldLibrary xl = new FlatFieldLibrary();
Console.WriteLine("ConnectToXL: " + xl.ConnectToXL(args[1]));
xl.Brightness_XL = 128;
xl.TurnOn_XL();
Console.WriteLine("IsLightOn_XL: " + xl.IsLightOn_XL + ", XLValue: " + xl.XLValue);
xl.TurnOff_XL();
Console.WriteLine("IsLightOn_XL: " + xl.IsLightOn_XL + ", XLValue: " + xl.XLValue);
