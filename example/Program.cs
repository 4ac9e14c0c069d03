/*
 * Drives one RUISDK through its whole life cycle from the command line and prints each call's
 * result. The steps are configure, set product data, start, read the version, state and client ID,
 * track two events, sync, drain the reach-out queue and stop.
 */
using System;
using System.IO;
using RUISDK_5_6_0;

// Runs the wrapper's main calls on the native library stand-in and prints each call's result.
// Usage: dotnet run --project example -- <config folder> <server folder>
string configFolder = args[0];
string serverURL = "file://" + Path.GetFullPath(args[1]);

using (RUISDK sdk = new RUISDK(false, AppContext.BaseDirectory, "libruisdk.so"))
{
    Console.WriteLine("CreateConfig: " + sdk.CreateConfig(configFolder, "example-product", "RUISDK example", serverURL, 0, "00112233445566778899aabbccddeeff", false, false));
    Console.WriteLine("SetProductData: " + sdk.SetProductData("Standard", "en", "1.0", "100"));
    Console.WriteLine("StartSDK: " + sdk.StartSDK());
    Console.WriteLine("SDK version: " + sdk.GetSDKVersion());
    Console.WriteLine("State: " + sdk.GetState());
    Console.WriteLine("Client ID: " + sdk.GetClientID());
    Console.WriteLine("TrackEvent: " + sdk.TrackEvent("example", "started"));
    Console.WriteLine("TrackEventNumeric: " + sdk.TrackEventNumeric("example", "answer", 42));
    Console.WriteLine("Sync: " + sdk.Sync(true));
    RUIResult result;
    // The loop calls CheckForReachOut until it returns anything but success, so each queued
    // message is printed once. The last printed line shows the result that ended the loop.
    do
    {
        result = sdk.CheckForReachOut(out string message, out int messageCount, out int messageType);
        Console.WriteLine("CheckForReachOut: " + result + (result == RUIResult.RUI_RESULT_SUCCESS
            ? " (type " + messageType + ", " + messageCount + " queued): " + message : ""));
    } while (result == RUIResult.RUI_RESULT_SUCCESS);
    Console.WriteLine("StopSDK: " + sdk.StopSDK(1));
}
