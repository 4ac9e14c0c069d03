/*
 * Tests reach-out delivery: lines written to reachout.txt in the server folder are fetched by a
 * sync. They are then either passed to a registered handler or queued for CheckForReachOut and
 * CheckForReachOutOfType. RecordingHandler logs each callback so the tests can assert their order.
 * The last test covers license-key calls against the file server.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;
using static RUISDK_5_6_0.RUIResult;

namespace RUISDK_5_6_0.Tests
{
    public class ReachOutTests
    {
        /// <summary>A handler as a caller of the library writes one: it notes each call.</summary>
        private sealed class RecordingHandler : RUIReachOutHandler
        {
            /// <summary>
            /// Calls keeps the callbacks in order. Ready is what GetReadyForNext returns: 1 lets a
            /// message through to Handle and 0 holds it back.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public int Ready = 1;

            public override void Handle(string width, string height, int position, string message)
            {
                Calls.Add(width + " " + height + " " + position + " " + message);
            }

            public override void Close()
            {
                Calls.Add("close");
            }

            public override int GetReadyForNext()
            {
                Calls.Add("ready");
                return Ready;
            }
        }

        [Fact]
        public void Handler_ReceivesEachMessageOnce()
        {
            using (Sandbox box = new Sandbox())
            {
                RecordingHandler handler = new RecordingHandler();
                Assert.Equal(RUI_RESULT_SUCCESS, box.Sdk.SetReachOutHandler(handler));
                box.Start();
                box.WriteReachOut("1\t300\t200\t2\tBonjour à tous");
                Assert.Equal(RUI_RESULT_SUCCESS, box.Sdk.Sync(true));
                // A line's fields are type, width, height, position and text. For 1, 300, 200, 2,
                // the handler gets width 300, height 200 and position 2, after one ready check and
                // followed by Close.
                Assert.Equal(new[] { "ready", "300 200 2 Bonjour à tous", "close" }, handler.Calls);
                // The fetch consumes reachout.txt, and a message given to the handler is not
                // queued as well.
                Assert.False(File.Exists(Path.Combine(box.ServerFolder, "reachout.txt")));
                Assert.Equal(RUI_RESULT_NO_REACHOUT, box.Sdk.CheckForReachOut(out string message, out int messageCount, out int messageType));
                Assert.Equal("", message);
            }
        }

        [Fact]
        public void MessagesAHandlerIsNotReadyFor_WaitForCheck()
        {
            using (Sandbox box = new Sandbox())
            {
                RUISDK sdk = box.Sdk;
                RecordingHandler handler = new RecordingHandler { Ready = 0 };
                sdk.SetReachOutHandler(handler);
                box.Start();
                box.WriteReachOut("1\t10\t10\t0\tfirst", "2\t10\t10\t0\tsecond", "1\t10\t10\t0\tthird");
                sdk.Sync(true);
                // GetReadyForNext is asked once and returns 0, so Handle never runs and all three
                // messages stay queued.
                Assert.Equal(new[] { "ready" }, handler.Calls);

                // Only second has type 2. Its count of 1 is the number of matching messages queued
                // before the call, the returned one included.
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.CheckForReachOutOfType(out string message, out int messageCount, 2));
                Assert.Equal(("second", 1), (message, messageCount));
                Assert.Equal(RUI_RESULT_NO_REACHOUT, sdk.CheckForReachOutOfType(out message, out messageCount, 2));
                Assert.Equal(("", 0), (message, messageCount));
                // first comes back with count 2, for itself and third, and type 1. third then
                // comes with count 1, so messages leave in the order written.
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.CheckForReachOut(out message, out messageCount, out int messageType));
                Assert.Equal(("first", 2, 1), (message, messageCount, messageType));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.CheckForReachOut(out message, out messageCount, out messageType));
                Assert.Equal(("third", 1, 1), (message, messageCount, messageType));
                // An empty queue gives NO_REACHOUT with empty text and zero count and type.
                Assert.Equal(RUI_RESULT_NO_REACHOUT, sdk.CheckForReachOut(out message, out messageCount, out messageType));
                Assert.Equal(("", 0, 0), (message, messageCount, messageType));
            }
        }

        [Fact]
        public void LicenseKeys_AreRefusedByTheServer()
        {
            using (Sandbox box = new Sandbox())
            {
                RUISDK sdk = box.Sdk;
                box.Start();
                // This exact list is what the file server returns for the key; the test only
                // compares it entry by entry.
                int[] refused = { -1, -1, -1, -1, 0 };
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.CheckLicenseKey("ABCD-1234", out List<int> licenseArray));
                Assert.Equal(refused, licenseArray);
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.SetLicenseKey("ABCD-1234", out licenseArray));
                Assert.Equal(refused, licenseArray);
                sdk.Sync(false);
                // The key set with SetLicenseKey travels in the next batch as a licensekey record
                // with an empty session field.
                Assert.Equal("licensekey\t\tABCD-1234", box.LastBatch()[2]);

                // An empty or null key is refused, and the returned list is still empty.
                Assert.Equal(RUI_RESULT_INVALID_PARAMETER, sdk.CheckLicenseKey("", out licenseArray));
                Assert.Empty(licenseArray);
                Assert.Equal(RUI_RESULT_INVALID_PARAMETER, sdk.SetLicenseKey(null, out licenseArray));
                Assert.Empty(licenseArray);
            }
        }
    }
}
