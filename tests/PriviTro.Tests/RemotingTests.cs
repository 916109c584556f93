/*
 * Drives the queue controller the way a remote client does: Harness.Remote returns a
 * QueueControllerInterface and every call crosses the TCP channel. The first test takes one queue
 * from creation through calls, moves, pickups and properties to deletion. The second shows that
 * global properties need a running licence mode and that their names ignore case.
 */
using System.Collections.Generic;
using Xunit;

namespace PriviTro.Tests
{
    /// <summary>
    /// A remote caller drives the queue jobs through QueueControllerInterface over the TCP
    /// channel that the start registers.
    /// </summary>
    public class RemotingTests
    {
        [Fact]
        public void RemoteCallerRunsTheQueueJobs()
        {
            QueueControllerInterface remote = Harness.Remote();
            // Licence, version and system queries answer even with an invalid licence.
            License.Mode = License.LicenseType.Invalid;

            Assert.Equal("Invalid", remote.GetLicense());
            Assert.Equal("1.0.0", remote.GetVersion());
            Assert.Equal("VelvodexWare", remote.GetSystemType());
            Assert.Equal("VelvodexWare", remote.GetVersionType());

            Assert.Equal((int)RESULT.Created, remote.CreateQueue("Remote", "Sales", 2));
            // Queue ids are compared without case, so "remote" clashes with "Remote".
            Assert.Equal((int)RESULT.AlreadyExists, remote.CreateQueue("remote", "Sales", 2));
            // The queue gets the name Support and size 3, the values that GetQueueAttributes
            // returns below.
            Assert.Equal((int)RESULT.OK, remote.SetQueueAttributes("Remote", "Support", 3));

            Assert.Equal((int)RESULT.OK, remote.AddCallToQueue("Remote", "1", 2));
            Assert.Equal((int)RESULT.OK, remote.AddCallToQueue("Remote", "2", 1, new object[,] { { "CallerName", "Bob" } }));
            Assert.Equal("Bob", remote.GetCallProperty("Remote", "2", "CallerName", ""));
            // Call 2, with priority 1, goes ahead of call 1, which has priority 2.
            Assert.Equal(new List<string> { "2", "1" }, remote.GetCallIDs("Remote", (int)Globals.QueueCallType.Queued));

            // An offset of -2 moves call 1 toward the front; with only two calls, it ends up
            // first.
            Assert.Equal((int)RESULT.OK, remote.MoveCall("Remote", "1", -2));
            Assert.Equal(new List<string> { "1", "2" }, remote.GetCallIDs("Remote", (int)Globals.QueueCallType.Queued));

            string name = null; int size = 0, actual = 0;
            Assert.Equal((int)RESULT.OK, remote.GetQueueAttributes("Remote", ref name, ref size, ref actual));
            // The third value is the number of calls now in the queue, which is 2.
            Assert.Equal(("Support", 3, 2), (name, size, actual));

            Assert.Equal((int)RESULT.OK, remote.PickupCall("Remote", "1", "201"));
            Assert.Equal("201", remote.GetCallProperty("Remote", "1", "PickupDestination", ""));
            Assert.Equal((int)RESULT.OK, remote.PickupAbort("Remote", "1"));
            // After PickupAbort the destination is an empty string, not the null default passed
            // in.
            Assert.Equal("", remote.GetCallProperty("Remote", "1", "PickupDestination", null));

            Assert.Equal((int)RESULT.OK, remote.SetCallProperty("Remote", "2", "Status", "Connected"));
            Assert.Equal(new List<string> { "2" }, remote.GetCallIDs("Remote", (int)Globals.QueueCallType.Connected));
            Assert.Equal((int)RESULT.OK, remote.SetQueueProperty("Remote", "Color", "red"));
            Assert.Equal("red", remote.GetQueueProperty("Remote", "Color", ""));

            Assert.Equal((int)RESULT.OK, remote.RemoveCallFromQueue("Remote", "2"));
            Assert.Contains("Remote", remote.GetAllQueueIDs());
            Assert.Equal((int)RESULT.OK, remote.DeleteQueue("Remote"));
            Assert.Equal((int)RESULT.NotFound, remote.DeleteQueue("Remote"));
            Assert.DoesNotContain("Remote", remote.GetAllQueueIDs());
        }

        [Fact]
        public void GlobalPropertiesAreRefusedBelowTheRunningModes()
        {
            QueueControllerInterface remote = Harness.Remote();
            License.Mode = License.LicenseType.Expired;
            Assert.Equal((int)RESULT.NotOK, remote.SetGlobalProperty("Remote:Global", "on"));
            // Below the running modes the getter returns RESULT.NotOK itself instead of the
            // default.
            Assert.Equal(RESULT.NotOK, remote.GetGlobalProperty("Remote:Global", "off"));

            License.Mode = License.LicenseType.Standard;
            Assert.Equal("off", remote.GetGlobalProperty("Remote:Global", "off"));
            Assert.Equal((int)RESULT.OK, remote.SetGlobalProperty("Remote:Global", "on"));
            Assert.Equal("on", remote.GetGlobalProperty("REMOTE:GLOBAL", "off"));
            // This resets the shared static licence mode for later tests. It is skipped when an
            // assertion above fails.
            License.Mode = License.LicenseType.Invalid;
        }
    }
}
