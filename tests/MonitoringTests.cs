/*
 * Tests the monitoring services. OperateMonitoringServiceManager starts a background thread that
 * keeps uploading the operate and IO parameter groups until OperateMonitoringService is stopped.
 * Monitoring makes one pass that uploads the monitoring lists and the alarm words. Background
 * results are awaited with SpinWait.SpinUntil for up to Limit, since the thread updates the model
 * at its own pace. RemoveGroup takes groups out of the DeviceParameters model to show that each
 * upload still works with part of its input missing.
 */
using System.Threading;
using Example;
using ParametersManager.Valorizations;
using Xunit;

namespace Tests
{
    public class MonitoringTests
    {
        private const string Ram = "MDL#DeviceParameters|CFG#RAM|PRM#";
        private const string Synchronized = "MDL#Environment|CFG#States|CFG#ApplicativeStates|PRM#Synchronized|ATB#value";
        // How long the monitoring thread may take to show its work on a slow machine, in ms.
        private const int Limit = 10000;

        [Fact]
        public void OperateMonitoringUploadsBothGroupsUntilStopped()
        {
            Host host = new Host();
            // The test expects register 3202 to reach RFR and register 5202 to reach IL1R.
            host.Run("reg 3202 500");
            host.Run("reg 5202 5");
            Assert.Equal("True", host.Run("OperateMonitoringServiceManager"));
            Assert.True(SpinWait.SpinUntil(() => host.Run("get " + Ram + "RFR|ATB#Value") == "500", Limit));
            // Changing the register while the thread runs shows that it uploads repeatedly, not
            // just once. Both groups must show their values within the same wait.
            host.Run("reg 3202 600");
            Assert.True(SpinWait.SpinUntil(() => host.Run("get " + Ram + "RFR|ATB#Value") == "600"
                && host.Run("get " + Ram + "IL1R|ATB#Value") == "5", Limit));
            host.Run("stop OperateMonitoringService");

            // After the stop, a new register value and a 700 ms wait must leave RFR at 600, which
            // shows the thread no longer uploads.
            host.Run("reg 3202 700");
            host.Run("wait 700");
            Assert.Equal("600", host.Run("get " + Ram + "RFR|ATB#Value"));
        }

        [Fact]
        public void StoppingOperateMonitoringClosesTheLinkWhenSynchronized()
        {
            Host host = new Host();
            // With Synchronized at YES, stopping must close the session the thread opened. The
            // test first waits until that session exists.
            host.Run("set " + Synchronized + " YES");
            host.Run("OperateMonitoringServiceManager");
            Assert.True(SpinWait.SpinUntil(() => host.Drive.SessionId != null, Limit));
            host.Run("stop OperateMonitoringService");
            Assert.Null(host.Drive.SessionId);
        }

        [Fact]
        public void EveryMonitoringPassUploadsTheListsAndAlarmWords()
        {
            Host host = new Host();
            host.Run("reg 3202 500");
            host.Run("reg 3206 7");
            host.Run("reg 7204 3");
            // One pass returns null, printed as "null", and leaves no session open. The second
            // pass, with 650, shows that values are read anew each time.
            Assert.Equal("null", host.Run("Monitoring"));
            Assert.Equal("500", host.Run("get " + Ram + "RFR|ATB#Value"));
            Assert.Equal("7", host.Run("get " + Ram + "OPR|ATB#Value"));
            Assert.Equal("3", host.Run("get " + Ram + "WR4|ATB#Value"));

            host.Run("reg 3202 650");
            host.Run("Monitoring");
            Assert.Equal("650", host.Run("get " + Ram + "RFR|ATB#Value"));
            Assert.Null(host.Drive.SessionId);
        }

        [Fact]
        public void MonitoringWithoutItsParameterGroupsStillUploads()
        {
            // No active monitoring list: the unmanaged parameters alone, then neither group.
            Host host = new Host();
            host.Run("reg 3206 7");
            // Without the active monitoring list, OPR from the unmanaged parameters must still be
            // uploaded. With that group removed as well, WR4 from the alarm words must still
            // arrive.
            RemoveGroup(host, "ActiveMonitoringParameterList");
            Assert.Equal("null", host.Run("Monitoring"));
            Assert.Equal("7", host.Run("get " + Ram + "OPR|ATB#Value"));

            host = new Host();
            host.Run("reg 7204 3");
            RemoveGroup(host, "ActiveMonitoringParameterList");
            RemoveGroup(host, "UnmanagedByFamilyParameter");
            Assert.Equal("null", host.Run("Monitoring"));
            Assert.Equal("3", host.Run("get " + Ram + "WR4|ATB#Value"));

            // No operate group: the IO parameters alone.
            host = new Host();
            host.Run("reg 5202 5");
            // Without the operate group, the background thread must still upload IL1R from the IO
            // parameters.
            RemoveGroup(host, "OperateMonitoringParameters");
            host.Run("OperateMonitoringServiceManager");
            Assert.True(SpinWait.SpinUntil(() => host.Run("get " + Ram + "IL1R|ATB#Value") == "5", Limit));
            host.Run("stop OperateMonitoringService");
        }

        /// <summary>
        /// Casts the DeviceParameters model to PmElement and removes the child whose id is GRP#
        /// followed by the given name.
        /// </summary>
        private static void RemoveGroup(Host host, string id)
        {
            ((PmElement)host.DriveParametersManager.GetModel("DeviceParameters")).RemoveChild("GRP#" + id);
        }
    }
}
