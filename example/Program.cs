// The library as a caller uses it: dotnet run --project example -- FOLDER [COLLECTOR_URL]
using BusinessIntelligenceCollection.Collection;
using BusinessIntelligenceCollection.ProxyImpl;
using System;
using System.IO;
using System.Threading.Tasks;

// CreateDirectory returns the existing folder or makes it, and FullName gives an absolute path, so
// Config's Directory.Exists check passes.
string folder = Directory.CreateDirectory(args[0]).FullName;

// Set before any send, because each recorded file and post begins with a hit built from these
// details.
IUserConfiguration.Context.TrackID = "example-track";
IUserConfiguration.Context.CallerAppName = "Example";
IUserConfiguration.Context.CallerAppVersion = "1.0";
IUserConfiguration.Context.DeviceProductType = BITrackingProductTypes.PRODUCT_TYPE_NOTEBOOK;
// The same DeviceID must be used again below to build the decryptor, since it seeds the AES key.
IUserConfiguration.Context.DeviceID = "example-device";

BITrackingManager manager = new IRecordDispatcherImpl().GetInstance(TrackingManagerID.DefaultId);
Console.WriteLine($"Config: {manager.Config(folder)}");
// The subject and page casts are written into the hit as plain numbers.
Console.WriteLine($"BISendEventNoWait: {await manager.BISendEventNoWait((BI_SUBJECTS)1, "start", BI_BEHAVIOR.Launch, (BI_PAGES)1)}");
Console.WriteLine($"BISendEvent: {await manager.BISendEvent((BI_SUBJECTS)1, "home", BI_BEHAVIOR.View, (BI_PAGES)2)}");
Console.WriteLine($"BISendEventExt: {await manager.BISendEventExt((BI_SUBJECTS)1, "home", BI_BEHAVIOR.Click, (BI_PAGES)2, "7", "help", 3)}");

// Web posting runs only when a collector URL is given as the second argument.
if (args.Length > 1)
{
    Console.WriteLine($"InitWebPost: {manager.InitWebPost(args[1])}");
    Console.WriteLine($"BISendEventHTTPPostAsync: {await manager.BISendEventHTTPPostAsync((BI_SUBJECTS)1, "home", BI_BEHAVIOR.Exit, (BI_PAGES)2)}");
}

Console.WriteLine("Waiting for the batch writer to close its file...");
// 11000 ms outlasts the batch writer's hold on its file, so the batched events are already in an
// .abi when the folder is read.
await Task.Delay(11000);

AesDesktopEncryptDecrypt decryptor = new AesDesktopEncryptDecrypt(IUserConfiguration.Context.DeviceID);
foreach (string file in Directory.GetFiles(folder, "*.abi"))
{
    Console.WriteLine(Path.GetFileName(file));
    // Each line is one separately encrypted hit, and the first line is the configuration hit.
    foreach (string line in File.ReadAllLines(file))
    {
        Console.WriteLine($"  {await decryptor.Decrypt(line)}");
    }
}
