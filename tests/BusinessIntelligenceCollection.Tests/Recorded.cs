using BusinessIntelligenceCollection.Collection;
using BusinessIntelligenceCollection.ProxyImpl;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace BusinessIntelligenceCollection.Tests
{
    /// <summary>
    /// The caller's details every test sets (the context is one per process), and the reading of
    /// recorded files back.
    /// </summary>
    internal static class Recorded
    {
        internal const string DeviceID = "device-key-7";

        internal static BITrackingManager NewManager(TrackingManagerID id = TrackingManagerID.DefaultId)
        {
            IUserConfiguration.Context.TrackID = "track-7";
            IUserConfiguration.Context.DeviceID = DeviceID;
            return new IRecordDispatcherImpl().GetInstance(id);
        }

        internal static string NewFolder()
        {
            return Directory.CreateTempSubdirectory("bi-test-").FullName;
        }

        /// <summary>
        /// The decrypted lines of each .abi file in the folder.
        /// </summary>
        internal static string[][] AbiFiles(string folder)
        {
            AesDesktopEncryptDecrypt decryptor = new AesDesktopEncryptDecrypt(DeviceID);
            return Directory.GetFiles(folder, "*.abi")
                .Select(file => File.ReadAllLines(file).Select(line => decryptor.Decrypt(line).Result).ToArray())
                .ToArray();
        }

        /// <summary>
        /// Waits out the batch writer, which keeps its .rcd open for about 10 s.
        /// </summary>
        internal static string[][] AbiFilesAfterBatch(string folder)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while ((Directory.GetFiles(folder, "*.abi").Length == 0 || Directory.GetFiles(folder, "*.rcd").Length > 0) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(200);
            }
            return AbiFiles(folder);
        }
    }
}
