// Stand-in for the HidLibrary package (Windows only, served by no registry here) and for the LCP unit
// on USB HID: a unit in memory that its owner plugs in and unplugs, answering the Get and Set reports
// that LCPDevice writes. Only the members that LCPDevice calls, and the owner's.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace HidLibrary
{
    public class HidReport
    {
        public byte[] Data = new byte[64];
    }

    public static class HidDevices
    {
        internal static List<LcpUnit> plugged = new List<LcpUnit>();

        //a new handle on each plugged unit with these ids
        public static IEnumerable<HidDevice> Enumerate(int vendorId, int productId)
        {
            lock (plugged)
                return plugged.Where(u => u.VendorId == vendorId && u.ProductId == productId)
                    .Select(u => new HidDevice(u)).ToList();
        }
    }

    //the LCP unit: its ids and its value of each parameter
    //(0 product, 1 serial, 2 X, 3 Y, 5 360, 7 filter, 8 to 10 directions, 11 axes, 12 zero)
    public class LcpUnit
    {
        public readonly int VendorId, ProductId;
        public readonly int[] Values = new int[13];
        internal event Action Unplugged;

        public LcpUnit(int vendorId, int productId)
        {
            VendorId = vendorId;
            ProductId = productId;
        }

        internal bool PluggedIn
        {
            get { lock (HidDevices.plugged) return HidDevices.plugged.Contains(this); }
        }

        public void PlugIn()
        {
            lock (HidDevices.plugged) HidDevices.plugged.Add(this);
        }

        public void Unplug()
        {
            lock (HidDevices.plugged) HidDevices.plugged.Remove(this);
            Unplugged?.Invoke();
        }
    }

    public class HidDevice
    {
        readonly LcpUnit unit;
        readonly Queue<HidReport> reports = new Queue<HidReport>();
        Action<HidReport> read;
        bool open;

        internal HidDevice(LcpUnit unit)
        {
            this.unit = unit;
        }

        public event Action Removed;
        public bool MonitorDeviceEvents { get; set; }
        public bool IsConnected => unit.PluggedIn;

        public void OpenDevice()
        {
            open = true;
            unit.Unplugged += OnUnplugged;
        }

        //the handle dies with the plug; Removed is raised only while device events are monitored
        void OnUnplugged()
        {
            open = false;
            if (MonitorDeviceEvents)
                Removed?.Invoke();
        }

        public bool Write(byte[] data)
        {
            if (!open || !IsConnected)
                return false;
            int param = data[2];
            if (data[1] == 1)  //Set
                unit.Values[param] = data[3];
            else if (data[1] == 0)  //Get: the unit reports the value, high byte first
            {
                int size = param == 0 ? 2 : (param == 1 || param == 2 || param == 3 || param == 5) ? 4 : 1;
                var report = new HidReport();
                report.Data[0] = 2;
                report.Data[1] = data[2];
                for (int i = 0; i < size; i++)
                    report.Data[2 + i] = (byte)(unit.Values[param] >> (8 * (size - 1 - i)));
                lock (reports) reports.Enqueue(report);
                Deliver();
            }
            return true;
        }

        //arms one read: the next report goes to the callback
        public void ReadReport(Action<HidReport> callback)
        {
            lock (reports) read = callback;
            Deliver();
        }

        void Deliver()
        {
            lock (reports)
            {
                if (read == null || reports.Count == 0)
                    return;
                var callback = read;
                var report = reports.Dequeue();
                read = null;
                new Thread(() => callback(report)) { IsBackground = true }.Start();  //the read completes on another thread
            }
        }

        public void Dispose()
        {
            open = false;
            unit.Unplugged -= OnUnplugged;
        }
    }
}
