/*
 * Exercises the register's life cycle through the Register fixture: plugin load, start, stop,
 * setup while running and while off, removal, a failed start and the clock correction made on
 * start. Each test builds a fresh Register, which creates a Front, loads the plugin and creates
 * one register, and the using block disposes the plugin at the end. Outcomes are read from the
 * Front log. A test takes the line count as a mark and inspects only the lines written after it,
 * so output from loading or starting cannot satisfy a later assertion. Some tests set SPARK_STUB_
 * environment variables before Start to shape what the register reports.
 */
using System;
using System.IO;
using System.Linq;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace Spark130.Tests
{
    public class DeviceLifeTests
    {
        [Fact]
        public void PluginLoadCreatesTheStoreMeetsTheLicenceCheckAndDisposeLogsTheStop()
        {
            // With start: false the register stays off, so every log line comes from plugin load
            // alone. The test expects the licence warning and a shutdown request, and no line
            // saying the plugin was registered.
            using (var register = new Register(start: false))
            {
                // The order store file already exists in the instance's own temp data folder right
                // after load, before any start.
                Assert.True(File.Exists(Path.Combine(register.DataFolder, "SparkOrders_001.db")));
                Assert.Contains(register.Front.Log.Lines, l => l.StartsWith("WARN Нет лицензии"));
                Assert.True(register.Front.ShutdownRequested);
                Assert.DoesNotContain(register.Front.Log.Lines, l => l.Contains("successfully registered"));

                // Disposing explicitly lets the test check that the stop message is the last log
                // line. Register.Dispose then calls Plugin.Dispose again when the using block
                // ends.
                register.Plugin.Dispose();
                Assert.Equal("INFO SparkPlugin stopped", register.Front.Log.Lines.Last());
            }
        }

        [Fact]
        public void StartStopAndSetupRestartARunningDevice()
        {
            using (var register = new Register())
            {
                // A started register reports State.On with its running comment, and its data
                // carries a serial number.
                var info = register.Cash.GetDeviceInfo();
                Assert.Equal(State.On, info.State);
                Assert.Equal("Работает", info.Comment);
                Assert.NotNull(register.Cash.GetCashRegisterData().SerialNumber);

                // WithChanges builds a new settings object with only PrintTableNumber replaced.
                // Later the test checks that the register keeps this very instance, by reference.
                var changed = FrontHost.Front.WithChanges((CashRegisterSettings)info.Settings, new System.Collections.Generic.Dictionary<string, Newtonsoft.Json.Linq.JToken> { ["PrintTableNumber"] = false });
                var mark = register.Front.Log.Lines.Count;
                // Setup on a running register restarts it. The lines after the mark must show both
                // a stop and a start, and the state must end On.
                register.Cash.Setup(changed);
                var afterSetup = register.Front.Log.Lines.Skip(mark).ToList();
                Assert.Contains(afterSetup, l => l.Contains("was stopped"));
                Assert.Contains(afterSetup, l => l.Contains("was started"));
                Assert.Equal(State.On, register.Cash.GetDeviceInfo().State);
                Assert.Same(changed, register.Cash.GetDeviceInfo().Settings);

                // The answer's length is a connection setting too.
                mark = register.Front.Log.Lines.Count;
                // This is built on changed, so PrintTableNumber stays false and only the response
                // length differs, yet a start must still be logged.
                register.Cash.Setup(FrontHost.Front.WithChanges(changed, new System.Collections.Generic.Dictionary<string, Newtonsoft.Json.Linq.JToken> { ["SparkLibResponseLength"] = 8192 }));
                Assert.Contains(register.Front.Log.Lines.Skip(mark), l => l.Contains("was started"));

                // Stop leaves State.Off with the stopped comment.
                register.Cash.Stop();
                Assert.Equal(State.Off, register.Cash.GetDeviceInfo().State);
                Assert.Equal("Остановлен", register.Cash.GetDeviceInfo().Comment);

                // Off: the new settings are only swapped in.
                var again = FrontHost.Front.WithChanges(changed, new System.Collections.Generic.Dictionary<string, Newtonsoft.Json.Linq.JToken> { ["PrintTableNumber"] = true });
                mark = register.Front.Log.Lines.Count;
                // Only a new 'was started' line is ruled out here. The state must stay Off, and
                // the new instance must still be the one stored.
                register.Cash.Setup(again);
                Assert.DoesNotContain(register.Front.Log.Lines.Skip(mark), l => l.Contains("was started"));
                Assert.Equal(State.Off, register.Cash.GetDeviceInfo().State);
                Assert.Same(again, register.Cash.GetDeviceInfo().Settings);

                // Removal is logged as the very last line.
                register.Cash.RemoveDevice();
                Assert.Contains("was removed", register.Front.Log.Lines.Last());
            }
        }

        [Fact]
        public void StartOnAPortWithoutARegisterFails()
        {
            // The port is passed as a setting and the register is not started, so the test itself
            // makes the first Start. That Start must throw DeviceRegistrationException with the
            // driver initialisation message. The same message becomes the device comment, and the
            // state stays Off.
            using (var register = new Register(new { SparkServicePort = 8801 }, start: false))
            {
                var error = Assert.Throws<DeviceRegistrationException>(() => register.Cash.Start());
                Assert.Equal("Ошибка инициализации драйвера, возможно, служба SparkService не запущена", error.Message);
                Assert.Equal(State.Off, register.Cash.GetDeviceInfo().State);
                Assert.Equal(error.Message, register.Cash.GetDeviceInfo().Comment);
            }
        }

        [Fact]
        public void StartSetsARegisterClockThatLagsMoreThanFiveMinutes()
        {
            using (var register = new Register(start: false))
            {
                // SPARK_STUB_CLOCK_LAG_MIN sets how many minutes the register clock runs behind.
                // At 3 minutes Start must leave the clock alone, so the measured lag stays near 3;
                // the range of 2.5 to 4 allows for timing.
                Environment.SetEnvironmentVariable("SPARK_STUB_CLOCK_LAG_MIN", "3");
                register.Cash.Start();
                var lag = DateTime.Now - DateTime.Parse(register.Cash.GetCashRegisterData().RegisterDateTime);
                Assert.InRange(lag.TotalMinutes, 2.5, 4);

                // At 10 minutes, which is beyond the five-minute limit, Start on the already
                // running register must send SetDT, and the lag returns to within half a minute.
                // The variable is left set here; the next Register constructor clears it.
                Environment.SetEnvironmentVariable("SPARK_STUB_CLOCK_LAG_MIN", "10");
                var mark = register.Front.Log.Lines.Count;
                register.Cash.Start();
                Assert.Contains(register.SentSince(mark), l => l.Contains("<SetDT"));
                lag = DateTime.Now - DateTime.Parse(register.Cash.GetCashRegisterData().RegisterDateTime);
                Assert.InRange(lag.TotalMinutes, -0.5, 0.5);
            }
        }
    }
}
