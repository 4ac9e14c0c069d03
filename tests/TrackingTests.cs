/*
 * Tests sessions and tracking records by reading what each call queued from the file server's log
 * after a sync. SessionTests check that named sessions need multi-session mode and must be open to
 * take events. TrackingTests check the record format for each kind of call, and that custom pairs
 * and exception data come through intact while another thread forces collections. They also check
 * that refused input queues nothing and that OptOut empties the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;
using static RUISDK_5_6_0.RUIResult;

namespace RUISDK_5_6_0.Tests
{
    public class SessionTests
    {
        [Fact]
        public void Sessions_OpenAndClose_WithMultiSession()
        {
            using (Sandbox box = new Sandbox())
            {
                RUISDK sdk = box.Sdk;
                box.Start(multiSessionEnabled: true);
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.StartSession("s1"));
                // Starting a session that is already open gives INVALID_SESSION, while an empty
                // name gives INVALID_PARAMETER.
                Assert.Equal(RUI_RESULT_INVALID_SESSION, sdk.StartSession("s1"));
                Assert.Equal(RUI_RESULT_INVALID_PARAMETER, sdk.StartSession(""));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.TrackEvent("cat", "in", "s1"));
                Assert.Equal(RUI_RESULT_INVALID_SESSION, sdk.TrackEvent("cat", "unknown", "s2"));
                // In multi-session mode an event without a session is refused, as is one for a
                // session never started.
                Assert.Equal(RUI_RESULT_INVALID_SESSION, sdk.TrackEvent("cat", "none"));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.StopSession("s1"));
                Assert.Equal(RUI_RESULT_INVALID_SESSION, sdk.StopSession("s1"));
                Assert.Equal(RUI_RESULT_INVALID_SESSION, sdk.TrackEvent("cat", "closed", "s1"));
                sdk.Sync(false);
                // Only accepted calls leave records, and the session name is the second field of
                // each.
                Assert.Equal(new[] { "session-start\ts1", "event\ts1\tcat\tin", "session-stop\ts1" }, box.LastBatch()[2..]);
            }
        }

        [Fact]
        public void Sessions_AreRefused_WithoutMultiSession()
        {
            using (Sandbox box = new Sandbox())
            {
                box.Start();
                // Without multi-session mode any named session is refused, yet the same event with
                // no session is accepted.
                Assert.Equal(RUI_RESULT_INVALID_SESSION, box.Sdk.StartSession("s1"));
                Assert.Equal(RUI_RESULT_INVALID_SESSION, box.Sdk.StopSession("s1"));
                Assert.Equal(RUI_RESULT_INVALID_SESSION, box.Sdk.TrackEvent("cat", "name", "s1"));
                Assert.Equal(RUI_RESULT_SUCCESS, box.Sdk.TrackEvent("cat", "name"));
            }
        }
    }

    public class TrackingTests
    {
        [Fact]
        public void TrackingCalls_QueueTheirRecords()
        {
            using (Sandbox box = new Sandbox())
            {
                RUISDK sdk = box.Sdk;
                box.Start();
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.TrackEvent("cat", "plain"));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.TrackEventNumeric("cat", "number", 1.5));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.TrackEventText("cat", "text", "Grüße, 世界\tend"));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.TrackEventCustom("cat", "custom",
                    new List<RUINameValuePair> { new RUINameValuePair("a", "1"), new RUINameValuePair("b", "é") }));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.TrackEventCustom("cat", "none", new List<RUINameValuePair>()));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.TrackException(new RUIExceptionEvent("Cls", "Run", "boom", "at Run")));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.SetLicenseData(3, 0, 1, -1, 1));
                sdk.Sync(false);
                // Each record is its kind, an empty session field, then the call's fields. The tab
                // inside the text becomes a space so it cannot split the record. Custom pairs
                // become name=value fields, and an empty pair list leaves just category and name.
                Assert.Equal(new[] {
                    "event\t\tcat\tplain",
                    "numeric\t\tcat\tnumber\t1.5",
                    "text\t\tcat\ttext\tGrüße, 世界 end",
                    "custom\t\tcat\tcustom\ta=1\tb=é",
                    "custom\t\tcat\tnone",
                    "exception\t\tCls\tRun\tboom\tat Run",
                    "license\t\t3\t0\t1\t-1\t1" }, box.LastBatch()[2..]);
            }
        }

        [Fact]
        public void TrackingCalls_KeepTheirBuffers_WhileCollectionsRun()
        {
            using (Sandbox box = new Sandbox())
            {
                RUISDK sdk = box.Sdk;
                box.Start();
                // 64 pairs make each custom call carry a large argument, so a collection is more
                // likely to land while a call is in progress.
                List<RUINameValuePair> pairs = Enumerable.Range(0, 64).Select(i => new RUINameValuePair("name" + i, "value" + i)).ToList();
                bool done = false;
                // The collector thread forces collections and finalizers without pause while the
                // loop tracks. Volatile read and write make it see done turn true and stop.
                Thread collector = new Thread(() => { while (!Volatile.Read(ref done)) { GC.Collect(); GC.WaitForPendingFinalizers(); } });
                collector.Start();
                for (int n = 0; n < 2000; n++)
                {
                    sdk.TrackEventCustom("cat", "custom", pairs);
                    sdk.TrackException(new RUIExceptionEvent("Cls", "Run", "boom", "at Run"));
                }
                Volatile.Write(ref done, true);
                collector.Join();
                sdk.Sync(false);
                string[] records = box.LastBatch()[2..];
                // 2000 rounds of two calls give 4000 records. Exactly two distinct lines means no
                // record was altered while collections ran.
                Assert.Equal(4000, records.Length);
                Assert.Equal(2, records.Distinct().Count());
            }
        }

        [Fact]
        public void TrackingCalls_RejectMissingNames_AndQueueNothing()
        {
            using (Sandbox box = new Sandbox())
            {
                RUISDK sdk = box.Sdk;
                box.Start();
                Assert.Equal(RUI_RESULT_INVALID_PARAMETER, sdk.TrackEvent("cat", ""));
                Assert.Equal(RUI_RESULT_INVALID_PARAMETER, sdk.TrackEventCustom("cat", "custom",
                    new List<RUINameValuePair> { new RUINameValuePair("a", "1"), new RUINameValuePair("", "2") }));
                Assert.Equal(RUI_RESULT_INVALID_PARAMETER, sdk.TrackException(new RUIExceptionEvent("", "Run", "boom", "")));
                // A third argument of 2 is refused, where 1 was accepted in the test above.
                Assert.Equal(RUI_RESULT_INVALID_PARAMETER, sdk.SetLicenseData(3, 0, 2, 0, 1));
                sdk.Sync(false);
                // Only the two header lines reach the server, so none of the refused calls queued
                // a record.
                Assert.Equal(2, box.LastBatch().Length);
            }
        }

        [Fact]
        public void OptOut_DropsTheQueue_AndRefusesTracking()
        {
            using (Sandbox box = new Sandbox())
            {
                RUISDK sdk = box.Sdk;
                box.Start();
                sdk.TrackEvent("cat", "before");
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.OptOut());
                Assert.Equal(RUI_RESULT_OPTED_OUT, sdk.TrackEvent("cat", "after"));
                Assert.Equal(RUI_RESULT_OPTED_OUT, sdk.TrackEventNumeric("cat", "after", 1));
                // After OptOut, Sync still succeeds and sends an optout record in place of the
                // event tracked before it.
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.Sync(false));
                Assert.Equal(new[] { "sync\tproduct\tapp", "product\t\t\t\t", "optout" }, box.LastBatch());
            }
        }
    }
}
