using System;
using System.Linq;
using System.Timers;
using HidLibrary;

namespace LCPLibrary
{
    /// <summary>
    /// Talks to one LCP unit over USB HID: a Get writes a request and waits for the answer report;
    /// a Set writes and waits for nothing.
    /// </summary>
    public class LCPDevice
    {
        /// <summary>
        /// Static, like datarray and pollflag: all instances share one handle, and connect does
        /// nothing while any instance holds it.
        /// </summary>
        static private HidDevice _device;
        /// <summary>
        /// System.Timers raises Elapsed on a pool thread, so reconnects run alongside the caller's
        /// calls.
        /// </summary>
        private Timer ConnectTimer = new Timer(1000);  //, i.e. every second
        static private byte[] datarray = new byte[64];
        static private bool pollflag = false;           //used for polling
        int RVal;
        byte function, parameter;
        int VID, PID;

        public bool Initialise(int VendorId, int ProductId)
        {
            VID = VendorId;
            PID = ProductId;
            //Device states if we have not connected to the device, then keep attempting
            //to connect to it every 1 second. The ConnectTimer_Elapsed event will do this.
            ConnectTimer.Elapsed += new ElapsedEventHandler(ConnectTimer_Elapsed);
            ConnectTimer.Enabled = true;
            ConnectTimer.Start();
            // Tries at once so the result shows a unit already plugged in; otherwise the first
            // retry comes a second later.
            connect();
            return IsConnected();
        }

        void ConnectTimer_Elapsed(object o, ElapsedEventArgs args)
        {
            if (!IsConnected())
                connect();
        }

        void connect()
        {
            //try connecting
            if (_device == null)
            {
                _device = HidDevices.Enumerate(VID, PID).FirstOrDefault();
                if (_device != null)
                {
                    _device.OpenDevice();
                    _device.Removed += DeviceRemovedHandler;
                    _device.MonitorDeviceEvents = true;
                    // Arms one read; OnReport re-arms it after each report.
                    _device.ReadReport(OnReport);
                }
            }
        }

        public void DeviceRemovedHandler()
        {
            //make sure no attempts to reconnect while in the middle of doing it
            ConnectTimer.Enabled = false;
            try
            {
                _device.Dispose();
                _device = null;
            }
            catch (Exception)
            {
                //allow exceptions to happen here, in case the reader failed for another reason
            }
            // Runs even after Dispose stopped the timer, so calling this then starts reconnecting
            // again.
            ConnectTimer.Enabled = true;
        }

        public void Dispose()
        {
            //exit by stopping reconnects and destroying the reader
            ConnectTimer.Enabled = false;
            // _device stays set, so IsConnected can stay true and connect will not open a new
            // handle.
            _device?.Dispose();
        }

        /// <summary>
        /// Gives -1000000 with no connected handle, 0 when no answer for this parameter comes
        /// within the poll (at least 200 ms), else the value; a real 0 looks like no answer.
        /// </summary>
        int Get_Value(byte param)
        {
            byte[] data = new byte[64];
            if (_device != null)
            {
                if (_device.IsConnected)
                {
                    // processResponse drops reports while this is false.
                    _device.MonitorDeviceEvents = true;  //keep monitornig
                    data[0] = 0;  //not used so far
                    data[1] = 0;  //function code for Get
                    data[2] = param;
                    // Cleared before the Write, since the answer can arrive on another thread
                    // before the loop starts.
                    pollflag = false;
                    //now poll during 200ms for a response
                    _device.Write(data);
                    for (int k = 0; k < 200; k++)
                    {
                        if (pollflag)
                            break;
                        System.Threading.Thread.Sleep(1);
                    }
                    // A report for another parameter, such as a late answer to an earlier Get,
                    // does not count.
                    if (pollflag && param == parameter)
                        return(RVal);
                    return (0);
                }
            }
            return(-1000000);   //impossibly large value to indicate error condition
        }

        public int Get_Product()
        {
            return Get_Value(0); //parameter = 0 for product code
        }

        public int Get_Serial()
        {
            return Get_Value(1); //parameter = 1 for serial no
        }

        public int Get_X()
        {
            return Get_Value(2); //parameter = 2 for X
        }

        public int Get_Y()
        {
            return Get_Value(3); //parameter = 3 for Y
        }

        public int Get_360()
        {
            return Get_Value(5); //parameter = 5 for 360
        }

        public int Get_Filter()
        {
            return Get_Value(7);
        }

        public int Get_X_Direction()
        {
            return Get_Value(8);
        }

        public int Get_Y_Direction()
        {
            return Get_Value(9);
        }

        public int Get_360_Direction()
        {
            return Get_Value(10);
        }

        public int Get_Axes()
        {
            return Get_Value(11);
        }


        void Set_Value(byte value, byte parameter)
        {
            byte[] data = new byte[64];
            if (_device != null && _device.IsConnected)
            {
                _device.MonitorDeviceEvents = false;  //stop monitoring to allow writing to go ahead
                data[0] = 0;  //not used so far
                data[1] = 1;  //function code for internal Set
                data[2] = parameter;  //start address
                // Only one byte, so a Set carries 0 to 255.
                data[3] = value; //first byte
                _device.Write(data);
                _device.MonitorDeviceEvents = true;  //monitor again, so that a removal is seen
            }
        }

        public void Set_Filter(byte index)
        {
            Set_Value(index, 7);  
        }

        public void Set_X_Direction(byte direction)
        {
            Set_Value(direction, 8);  
        }

        public void Set_Y_Direction(byte direction)
        {
            Set_Value(direction, 9);  
        }

        public void Set_360_Direction(byte direction)
        {
            Set_Value(direction, 10);  
        }

        public void Set_Axes(byte n)    //select no. of axes
        {
            Set_Value(n, 11);  //args are no of axes, then address = 11
        }

        public void Set_Zero(byte n)
        {
            Set_Value(n, 12);
        }



        //****************************************************************
        //end of external interface, now code for communicating with device
        //****************************************************************

        void OnReport(HidReport report)
        {
            if (!IsConnected())
            {
                // Returns without re-arming; connect arms a new read on reconnect.
                return;
            }
            Array.Copy(report.Data, datarray, 64);
            // Runs before pollflag is set, so RVal and parameter are in place when Get_Value sees
            // the flag.
            processResponse();

            //continue polling
            pollflag = true;
            _device.ReadReport(OnReport);
        }

        public bool IsConnected()
        {
            return (_device != null && _device.IsConnected);
        }

        void processResponse()
        {
            // Read even when the report is then ignored, so parameter always holds the last
            // report's.
            function = datarray[0];
            parameter = datarray[1];
            if (!_device.MonitorDeviceEvents)  //only process if enabled
                return;
            if (function == 2)  //report from ARM unit
            {
                // Parameters not listed, such as 12, leave RVal as it was.
                switch (parameter)
                {
                    case 0: //product id in 2nd two bytes
                        // High byte first: 0x01 0x02 gives 258.
                        RVal = (datarray[2] << 8) + datarray[3];
                        break;
                    case 1: //serial no so far, in 4 bytes
                        // The shift by 24 carries the sign, so FF FF FB 1E gives -1250.
                        RVal = (datarray[2] << 24) + (datarray[3] << 16) + (datarray[4] << 8) + datarray[5];
                        break;
                    case 2: //x, 4 bytes
                        RVal = (datarray[2] << 24) + (datarray[3] << 16) + (datarray[4] << 8) + datarray[5];
                        break;
                    case 3: //y, 4 bytes
                        RVal = (datarray[2] << 24) + (datarray[3] << 16) + (datarray[4] << 8) + datarray[5];
                        break;
                    case 5: //360, 4 bytes
                        RVal = (datarray[2] << 24) + (datarray[3] << 16) + (datarray[4] << 8) + datarray[5];
                        break;
                    case 7: //filter , one byte
                        RVal = datarray[2];
                        break;
                    case 8: //x direction, one byte
                        RVal = datarray[2];
                        break;
                    case 9:
                        RVal = datarray[2];
                        break;
                    case 10:
                        RVal = datarray[2];
                        break;
                    case 11:
                        RVal = datarray[2];
                        break;
                }
            }
        }
    }
}
