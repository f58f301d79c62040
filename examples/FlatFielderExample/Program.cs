/*
 * Drives a flat-fielder through the iFlatFielder interface. With an argument, it first sets
 * ComPort. It then prints the description and type, sets IsOpen, Brightness 200 and Power on,
 * prints the resulting state and switches Power off. An ApplicationException from any step ends
 * the run with its message printed.
 */
using System;
using FlatFielderComUtility;

// Does a host program's part: drives FlatFielder through iFlatFielder on the port given as its argument.
iFlatFielder flatFielder = new FlatFielder();
try
{
    if (args.Length > 0)
    {
        flatFielder.ComPort = args[0];
    }
    Console.WriteLine("ComPort: " + flatFielder.ComPort);
    Console.WriteLine("DeviceDescription: " + flatFielder.DeviceDescription);
    Console.WriteLine("IsFlipFlat: " + flatFielder.IsFlipFlat);
    flatFielder.IsOpen = true;
    Console.WriteLine("IsOpen: " + flatFielder.IsOpen);
    flatFielder.Brightness = 200;
    flatFielder.Power = true;
    Console.WriteLine("Power: " + flatFielder.Power);
    Console.WriteLine("Brightness: " + flatFielder.Brightness);
    Console.WriteLine("IsOpen: " + flatFielder.IsOpen);
    Console.WriteLine("Ready: " + flatFielder.Ready);
    flatFielder.Power = false;
    Console.WriteLine("Power: " + flatFielder.Power);
}
catch (ApplicationException ex)
{
    Console.WriteLine(ex.Message);
}
