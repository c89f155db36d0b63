/*
 * Plugs an in-memory LCP unit with preset values into the HidLibrary stub, connects an LCPDevice
 * to it by vendor and product id, prints the values read back, then changes the settings and
 * prints them again.
 */
using System;
using HidLibrary;
using LCPLibrary;

//a stand-in LCP unit (stubs/HidLibrary), plugged in
var unit = new LcpUnit(0x04D8, 0x0001);
unit.Values[0] = 0x0102;   //product code
unit.Values[1] = 20261211; //serial number
unit.Values[2] = -1250;    //X
unit.Values[3] = 3400;     //Y
unit.Values[5] = 900;      //360
// The unit must be plugged in before Initialise, because HidDevices.Enumerate only returns plugged
// units with matching ids.
unit.PlugIn();

var lcp = new LCPDevice();
Console.WriteLine($"Connected: {lcp.Initialise(0x04D8, 0x0001)}");
Console.WriteLine($"Product {lcp.Get_Product()}, serial {lcp.Get_Serial()}");
Console.WriteLine($"X {lcp.Get_X()}, Y {lcp.Get_Y()}, 360 {lcp.Get_360()}");
Console.WriteLine($"Filter {lcp.Get_Filter()}, directions {lcp.Get_X_Direction()} {lcp.Get_Y_Direction()} {lcp.Get_360_Direction()}, axes {lcp.Get_Axes()}");

lcp.Set_Filter(4);
lcp.Set_X_Direction(1);
lcp.Set_Y_Direction(0);
lcp.Set_360_Direction(1);
lcp.Set_Axes(3);
lcp.Set_Zero(1);
Console.WriteLine($"Filter {lcp.Get_Filter()}, directions {lcp.Get_X_Direction()} {lcp.Get_Y_Direction()} {lcp.Get_360_Direction()}, axes {lcp.Get_Axes()}");
lcp.Dispose();
