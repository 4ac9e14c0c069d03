/*
 * Gives each test a private temp root holding config and server folders, and a fresh RUISDK on the
 * library in the test output folder. Helpers configure and start that instance, read what the file
 * server logged for its client ID, and write reach-out messages. Dispose frees the instance and
 * then deletes the whole root.
 */
using System;
using System.IO;
using Xunit;

namespace RUISDK_5_6_0.Tests
{
    /// <summary>
    /// A RUISDK on the stand-in with its own config and server folders, all removed on Dispose.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        public const string AesKey = "00112233445566778899aabbccddeeff";
        /// <summary>
        /// The field initializer runs before the constructor body, so ConfigFolder and ServerFolder
        /// already resolve there.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ruisdk-" + Guid.NewGuid().ToString("N"));
        public readonly RUISDK Sdk;

        public Sandbox()
        {
            Directory.CreateDirectory(ConfigFolder);
            Directory.CreateDirectory(ServerFolder);
            Sdk = new RUISDK(false, AppContext.BaseDirectory, "libruisdk.so");
        }

        public string ConfigFolder => Path.Combine(Root, "config");
        public string ServerFolder => Path.Combine(Root, "server");
        public string ServerURL => "file://" + ServerFolder;

        public RUIResult Configure(bool multiSessionEnabled = false, bool reachOutOnAutoSync = false, string serverURL = null)
        {
            // A null serverURL falls back to the sandbox's own file URL, so a test can point at
            // another server without repeating the other arguments.
            return Sdk.CreateConfig(ConfigFolder, "product", "app", serverURL ?? ServerURL, 0, AesKey, multiSessionEnabled, reachOutOnAutoSync);
        }

        public void Start(bool multiSessionEnabled = false)
        {
            Assert.Equal(RUIResult.RUI_RESULT_SUCCESS, Configure(multiSessionEnabled));
            Assert.Equal(RUIResult.RUI_RESULT_SUCCESS, Sdk.StartSDK());
        }

        /// <summary>The lines the server folder received for this client.</summary>
        public string[] ServerLog()
        {
            // The file server keeps one log per client ID. Before anything is sent the file is
            // absent, and an empty array is returned.
            string path = Path.Combine(ServerFolder, Sdk.GetClientID() + ".log");
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        /// <summary>The lines of the newest batch (from its "sync" line on).</summary>
        public string[] LastBatch()
        {
            string[] log = ServerLog();
            // The helper needs at least one sync line in the log, as it slices from the last one
            // found.
            int start = Array.FindLastIndex(log, line => line.StartsWith("sync\t"));
            return log[start..];
        }

        public void WriteReachOut(params string[] lines)
        {
            File.WriteAllLines(Path.Combine(ServerFolder, "reachout.txt"), lines);
        }

        public void Dispose()
        {
            Sdk.Dispose();
            // The recursive delete removes the config folder, the server log and any reachout.txt
            // together.
            Directory.Delete(Root, true);
        }
    }
}
