// Stand-in for the Flat-Man XL's serial DAC. It talks on its standard input and output, which
// socat joins to a pseudo-terminal that FlatFieldLibrary opens as a serial port:
//   socat pty,link=COM7,raw,echo=0 EXEC:"dotnet FlatManXL.dll"
// It takes the commands that sendXLCmd writes, each ending in CR: AX1 the probe, AVA and 4 digits
// sets the DAC (0-1000), AVA alone asks for it. Each answer is 8 bytes: "*", the letter, X1's 1 or
// V's A, the DAC value in 4 digits, LF. It holds the value it was last set to, and says on its
// standard error when it is ready.
using System;
using System.IO;
using System.Text;

Stream input = Console.OpenStandardInput();
Stream output = Console.OpenStandardOutput();
StringBuilder command = new StringBuilder();
int dac = 0;
int b;
Console.Error.WriteLine("Flat-Man XL stand-in ready");
while ((b = input.ReadByte()) >= 0)
{
    if (b != '\r')
    {
        command.Append((char)b);
        continue;
    }
    string cmd = command.ToString();
    command.Clear();
    string answer;
    if (cmd == "AX1")
    {
        answer = "*X1";
    }
    else if (cmd == "AVA")
    {
        answer = "*VA";
    }
    else if (cmd.StartsWith("AVA") && int.TryParse(cmd.Substring(3), out int value))
    {
        dac = Math.Clamp(value, 0, 1000);
        answer = "*VA";
    }
    else
    {
        continue;
    }
    byte[] bytes = Encoding.ASCII.GetBytes(answer + dac.ToString("D4") + "\n");
    output.Write(bytes, 0, bytes.Length);
    output.Flush();
}
