using System;
using System.Threading;
using HidLibrary;
using Xunit;

namespace LCPLibrary.Tests
{
    //LCPDevice keeps its handle in static fields, so its tests stay in this one class and run one at a time;
    //each test uses its own product id, since the ConnectTimer of every LCPDevice goes on running
    public class LCPDeviceTests : IDisposable
    {
        const int Vid = 0x04D8;
        LcpUnit unit;
        LCPDevice lcp = new LCPDevice();

        //plugs in a unit with product 0x1234, serial 987654, X -2500, Y 70000 and 360 3599, then connects to it
        bool Connect(int productId)
        {
            unit = new LcpUnit(Vid, productId);
            // Index 4 stays 0, as parameter 4 is never read; 3599 lands in index 5.
            new[] { 0x1234, 987654, -2500, 70000, 0, 3599 }.CopyTo(unit.Values, 0);
            unit.PlugIn();
            return lcp.Initialise(Vid, productId);
        }

        static bool WithinSeconds(Func<bool> condition)
        {
            // Up to 50 tries 100 ms apart, about five seconds, well past the one-second reconnect
            // timer.
            for (int i = 0; i < 50 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        public void Dispose()
        {
            unit.Unplug();
            lcp.DeviceRemovedHandler();  //lets go of a handle that Dispose closed
        }

        [Fact]
        public void Connect_FindsTheUnitByItsIds_AndKeepsTryingWhileItIsMissing()
        {
            Assert.True(Connect(1));
            Assert.True(lcp.IsConnected());
            unit.Unplug();

            lcp = new LCPDevice();
            unit = new LcpUnit(Vid, 2);
            // Not plugged in yet, so there is no handle and a Get gives -1000000.
            Assert.False(lcp.Initialise(Vid, 2));
            Assert.Equal(-1000000, lcp.Get_X());
            unit.PlugIn();
            Assert.True(WithinSeconds(lcp.IsConnected));
        }

        [Fact]
        public void Read_GivesTheUnitsValues()
        {
            Assert.True(Connect(3));
            Assert.Equal(new[] { 0x1234, 987654, -2500, 70000, 3599 },
                new[] { lcp.Get_Product(), lcp.Get_Serial(), lcp.Get_X(), lcp.Get_Y(), lcp.Get_360() });
        }

        [Fact]
        public void Settings_AreSetInTheUnit_AndReadBack()
        {
            Assert.True(Connect(4));
            lcp.Set_Filter(5);
            lcp.Set_X_Direction(1);
            lcp.Set_Y_Direction(2);
            lcp.Set_360_Direction(3);
            lcp.Set_Axes(4);
            lcp.Set_Zero(2);
            Assert.Equal(new[] { 5, 1, 2, 3, 4 },
                new[] { lcp.Get_Filter(), lcp.Get_X_Direction(), lcp.Get_Y_Direction(), lcp.Get_360_Direction(), lcp.Get_Axes() });
            // Zero has no Get, so it is checked in the unit.
            Assert.Equal(2, unit.Values[12]);
        }

        [Fact]
        public void Removal_DropsTheUnit_AndReconnectsWhenItIsBack()
        {
            Assert.True(Connect(5));
            lcp.Set_Filter(1);  //the unit goes just after a Set
            unit.Unplug();
            Assert.False(lcp.IsConnected());
            // Monitoring was back on after the Set, so Removed dropped the handle.
            Assert.Equal(-1000000, lcp.Get_Y());
            unit.PlugIn();
            Assert.True(WithinSeconds(lcp.IsConnected));
            Assert.Equal(70000, lcp.Get_Y());
        }

        [Fact]
        public void Dispose_StopsReconnecting_AndClosesTheHandle()
        {
            Assert.False(lcp.Initialise(Vid, 7));
            lcp.Dispose();
            unit = new LcpUnit(Vid, 7);
            unit.PlugIn();
            // Longer than one timer tick, which would reconnect had Dispose not stopped it.
            Thread.Sleep(1500);
            Assert.False(lcp.IsConnected());
            unit.Unplug();

            lcp = new LCPDevice();
            Assert.True(Connect(6));
            lcp.Dispose();
            // The closed handle is still held and the unit plugged in, so the Get times out with
            // 0.
            Assert.Equal(0, lcp.Get_X());
        }
    }
}
