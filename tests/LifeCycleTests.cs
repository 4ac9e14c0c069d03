/*
 * Tests how the wrapper loads its library and how an instance moves through its states, using the
 * library in the test output folder. LoadingTests check that the constructor binds a library and
 * Dispose unmaps it, by reading /proc/self/maps for the path of a private copy. They also check
 * that bad names, paths or libraries raise the expected exceptions. LifeCycleTests walk the
 * CREATED, CONFIGURED, RUNNING and STOPPED states, check which calls each state refuses, and
 * follow what Sync and StopSDK write to the file-based server folder. SettingsTests check that
 * product, proxy and custom-property settings travel with the next sync batch.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static RUISDK_5_6_0.RUIResult;

namespace RUISDK_5_6_0.Tests
{
    public class LoadingTests
    {
        /// <summary>Copies a library into a new temp folder and returns that folder.</summary>
        private static string CopyToOwnFolder(string sourceFolder, string library)
        {
            // A GUID in N format gives each call its own folder name, so parallel tests do not
            // share a copy. It also means the path searched in /proc/self/maps matches only this
            // copy.
            string folder = Path.Combine(Path.GetTempPath(), "ruisdk-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(sourceFolder, library), Path.Combine(folder, library));
            return folder;
        }

        [Fact]
        public void Constructor_BindsTheLibrary_AndDisposeReleasesIt()
        {
            // A private copy of the stand-in, so that its mapping belongs to this instance alone.
            string folder = CopyToOwnFolder(AppContext.BaseDirectory, "libruisdk.so");
            try
            {
                RUISDK sdk = new RUISDK(false, folder, "libruisdk.so");
                Assert.Equal(RUIState.RUI_STATE_CREATED, sdk.GetState());
                // While the instance lives, the copy's path appears among the process's memory
                // mappings. After Dispose it must be gone, so Dispose has to unload the library.
                Assert.Contains(folder, File.ReadAllText("/proc/self/maps"));
                sdk.Dispose();
                Assert.DoesNotContain(folder, File.ReadAllText("/proc/self/maps"));
                // A second Dispose on an already disposed instance is expected not to throw.
                sdk.Dispose();
            }
            finally
            {
                // The finally block also runs when an assertion fails, so no copied library is
                // left behind in the temp folder.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Constructor_RejectsMissingNamesAndLibraries()
        {
            // With both arguments empty, the exception message is expected to name sdkDLLName.
            Assert.Contains("sdkDLLName", Assert.Throws<ArgumentException>(() => new RUISDK(false, "", "")).Message);
            // A null path with a valid file name must be reported against sdkDLLPath.
            Assert.Contains("sdkDLLPath", Assert.Throws<ArgumentException>(() => new RUISDK(false, null, "libruisdk.so")).Message);
            // An existing folder without the named file raises RUISDKCreationException rather than
            // ArgumentException.
            RUISDKCreationException missing = Assert.Throws<RUISDKCreationException>(
                () => new RUISDK(false, AppContext.BaseDirectory, "missing.so"));
            Assert.StartsWith("Could not find SDK DLL: ", missing.Message);

            // A library without the exports is released once the half-built instance is finalized.
            string other = "libSystem.IO.Compression.Native.so";
            // The runtime's native compression library sits next to the assembly of object, so it
            // is a real loadable .so without the SDK's exports. Copying it gives it a path unique
            // to this test.
            string folder = CopyToOwnFolder(Path.GetDirectoryName(typeof(object).Assembly.Location), other);
            try
            {
                // Loading succeeds here but an export lookup fails, so the message starts with
                // Could not find function.
                Assert.StartsWith("Could not find function ", Assert.Throws<RUISDKCreationException>(() => new RUISDK(false, folder, other)).Message);
                // The constructor threw, so no reference exists to call Dispose on. Only a
                // collection followed by WaitForPendingFinalizers lets the finalizer unmap the
                // library before the maps check.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Assert.DoesNotContain(folder, File.ReadAllText("/proc/self/maps"));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }

    public class LifeCycleTests
    {
        [Fact]
        public void Version_State_AndClientID_FollowTheLifeCycle()
        {
            using (Sandbox box = new Sandbox())
            {
                RUISDK sdk = box.Sdk;
                Assert.Equal("5.6.0", sdk.GetSDKVersion());
                Assert.Equal(RUIState.RUI_STATE_CREATED, sdk.GetState());
                // The client ID is expected to be empty before the SDK starts, both in CREATED and
                // in CONFIGURED.
                Assert.Equal("", sdk.GetClientID());
                Assert.Equal(RUI_RESULT_SUCCESS, box.Configure());
                Assert.Equal(RUIState.RUI_STATE_CONFIGURED, sdk.GetState());
                Assert.Equal("", sdk.GetClientID());
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.StartSDK());
                Assert.Equal(RUIState.RUI_STATE_RUNNING, sdk.GetState());
                string clientID = sdk.GetClientID();
                // Once the instance is running, the ID is 16 lowercase hex characters.
                Assert.Matches("^[0-9a-f]{16}$", clientID);
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.StopSDK(0));
                Assert.Equal(RUIState.RUI_STATE_STOPPED, sdk.GetState());

                // A second instance only configured on the same config folder must report the same
                // ID. The test therefore expects the ID to be kept in the config folder and read
                // back by CreateConfig.
                using (RUISDK second = new RUISDK(false, AppContext.BaseDirectory, "libruisdk.so"))
                {
                    second.CreateConfig(box.ConfigFolder, "product", "app", box.ServerURL, 0, Sandbox.AesKey, false, false);
                    Assert.Equal(clientID, second.GetClientID());
                }
            }
        }

        [Fact]
        public void CreateConfig_RejectsABadKey_AndComesOnlyOnce()
        {
            using (Sandbox box = new Sandbox())
            {
                // This key differs from AesKey only in its last two characters. It is refused, and
                // the state stays CREATED.
                Assert.Equal(RUI_RESULT_INVALID_PARAMETER, box.Sdk.CreateConfig(box.ConfigFolder, "product", "app",
                    box.ServerURL, 0, "00112233445566778899aabbccddeeXX", false, false));
                Assert.Equal(RUIState.RUI_STATE_CREATED, box.Sdk.GetState());
                Assert.Equal(RUI_RESULT_SUCCESS, box.Configure());
                // CreateConfig is accepted once; a second call is refused with INVALID_STATE.
                Assert.Equal(RUI_RESULT_INVALID_STATE, box.Configure());
            }
        }

        [Fact]
        public void StartSyncAndStop_SendBatchesToTheServer()
        {
            using (Sandbox box = new Sandbox())
            {
                RUISDK sdk = box.Sdk;
                box.Start();
                // StartSDK alone already sends one batch: a sync header naming product and app. It
                // is followed by a product line whose four fields are empty because no product
                // data was set.
                Assert.Equal(new[] { "sync\tproduct\tapp", "product\t\t\t\t" }, box.ServerLog());
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.TestConnection());
                sdk.TrackEvent("cat", "synced");
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.Sync(false));
                // Index 2 skips the sync and product header lines that begin every batch.
                Assert.Equal("event\t\tcat\tsynced", box.LastBatch()[2]);
                sdk.TrackEvent("cat", "stopped");
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.StopSDK(1));
                // StopSDK(1) syncs before stopping, so the event tracked after the last Sync
                // arrives in a final batch.
                Assert.Equal(new[] { "sync\tproduct\tapp", "product\t\t\t\t", "event\t\tcat\tstopped" }, box.LastBatch());
                // Three batches in all: one each from StartSDK, Sync and StopSDK(1).
                Assert.Equal(3, box.ServerLog().Count(line => line.StartsWith("sync\t")));
            }
        }

        [Fact]
        public void CallsInTheWrongState_AreRefused_AndStopWithoutSyncSendsNothing()
        {
            using (Sandbox box = new Sandbox())
            {
                RUISDK sdk = box.Sdk;
                // Before CreateConfig, starting, changing the edition and testing the connection
                // are all refused.
                Assert.Equal(RUI_RESULT_INVALID_STATE, sdk.StartSDK());
                Assert.Equal(RUI_RESULT_INVALID_STATE, sdk.SetProductEdition("Pro"));
                Assert.Equal(RUI_RESULT_INVALID_STATE, sdk.TestConnection());
                box.Configure();
                // Once configured but not yet started, tracking, syncing and stopping are refused
                // as well.
                Assert.Equal(RUI_RESULT_INVALID_STATE, sdk.TrackEvent("cat", "early"));
                Assert.Equal(RUI_RESULT_INVALID_STATE, sdk.Sync(false));
                Assert.Equal(RUI_RESULT_INVALID_STATE, sdk.StopSDK(0));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.StartSDK());
                Assert.Equal(RUI_RESULT_INVALID_STATE, sdk.StartSDK());
                sdk.TrackEvent("cat", "unsent");
                // StopSDK(0) stops without syncing, so the log still holds only the batch StartSDK
                // sent and the unsent event never appears.
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.StopSDK(0));
                Assert.Equal(new[] { "sync\tproduct\tapp", "product\t\t\t\t" }, box.ServerLog());
                Assert.Equal(RUI_RESULT_INVALID_STATE, sdk.TrackEvent("cat", "late"));
                // A stopped instance cannot be started again.
                Assert.Equal(RUI_RESULT_INVALID_STATE, sdk.StartSDK());
            }
        }

        [Fact]
        public void AnUnreachableServer_FailsSyncsAndKeys_AndKeepsTheQueue()
        {
            using (Sandbox box = new Sandbox())
            {
                RUISDK sdk = box.Sdk;
                // The folder behind this URL does not exist yet, which makes the file server
                // unreachable.
                string later = Path.Combine(box.Root, "later");
                box.Configure(serverURL: "file://" + later);
                Assert.Equal(RUI_RESULT_CONNECTION_FAILED, sdk.TestConnection());
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.StartSDK());
                sdk.TrackEvent("cat", "kept");
                Assert.Equal(RUI_RESULT_CONNECTION_FAILED, sdk.Sync(false));
                // A failed key check still hands back an empty, non-null list.
                Assert.Equal(RUI_RESULT_CONNECTION_FAILED, sdk.CheckLicenseKey("KEY", out var licenseArray));
                Assert.Empty(licenseArray);

                // Creating the folder makes the same URL reachable. The event queued during the
                // failed Sync is sent now, so a failed sync keeps its records.
                Directory.CreateDirectory(later);
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.TestConnection());
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.Sync(false));
                Assert.Contains("event\t\tcat\tkept", File.ReadAllLines(Path.Combine(later, sdk.GetClientID() + ".log")));
            }
        }

        [Fact]
        public void OnlyAFileURL_ReachesTheServer()
        {
            using (Sandbox box = new Sandbox())
            {
                // An https URL for the existing server folder still fails to connect.
                box.Configure(serverURL: "https://localhost" + box.ServerFolder);
                Assert.Equal(RUI_RESULT_CONNECTION_FAILED, box.Sdk.TestConnection());
            }
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void Settings_GoWithTheNextSync()
        {
            using (Sandbox box = new Sandbox())
            {
                RUISDK sdk = box.Sdk;
                box.Start();
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.SetProxy("proxy.local", 3128, "user", "secret"));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.SetProductData("Standard", "en", "1.0", "100"));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.SetCustomProperty(1, "first"));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.SetCustomProperty(2, "other"));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.SetCustomProperty(1, "newest"));
                sdk.Sync(false);
                // The batch lists product data, then the proxy as host:port without the
                // credentials, then custom properties by slot. Slot 1 holds only its newest value.
                Assert.Equal(new[] { "sync\tproduct\tapp", "product\tStandard\ten\t1.0\t100", "proxy\tproxy.local:3128",
                    "property\t1\tnewest", "property\t2\tother" }, box.LastBatch());

                Assert.Equal(RUI_RESULT_SUCCESS, sdk.SetProductEdition("Pro"));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.SetProductLanguage("fr"));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.SetProductVersion("2.0"));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.SetProductBuildNumber("200"));
                // A host with port 0 is refused. An empty host with port 0 is accepted and removes
                // the proxy line from the next batch.
                Assert.Equal(RUI_RESULT_INVALID_PARAMETER, sdk.SetProxy("proxy.local", 0, "", ""));
                Assert.Equal(RUI_RESULT_SUCCESS, sdk.SetProxy("", 0, "", ""));
                sdk.Sync(false);
                // The four single-field setters together replace every field of the product line.
                Assert.Equal(new[] { "sync\tproduct\tapp", "product\tPro\tfr\t2.0\t200",
                    "property\t1\tnewest", "property\t2\tother" }, box.LastBatch());
            }
        }

        [Fact]
        public void SetReachOutOnAutoSync_FetchesReachOutAtStart()
        {
            using (Sandbox box = new Sandbox())
            {
                // reachOutOnAutoSync starts false here. The SetReachOutOnAutoSync(true) call
                // between CreateConfig and StartSDK is what makes the start fetch the message.
                box.Configure(reachOutOnAutoSync: false);
                box.WriteReachOut("1\t10\t10\t0\tHello");
                Assert.Equal(RUI_RESULT_SUCCESS, box.Sdk.SetReachOutOnAutoSync(true));
                Assert.Equal(RUI_RESULT_SUCCESS, box.Sdk.StartSDK());
                // No handler is set, so the fetched message waits in the queue for
                // CheckForReachOut.
                Assert.Equal(RUI_RESULT_SUCCESS, box.Sdk.CheckForReachOut(out string message, out int messageCount, out int messageType));
                Assert.Equal("Hello", message);
            }
        }
    }
}
