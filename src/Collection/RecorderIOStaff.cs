/*
 * Turns tracking events into encrypted record files, or into HTTP posts once web posting is
 * initialized. Each event string comes from HitDataContract.Builder and is AES-encrypted with a
 * key object built from the configured device ID. Queued sends put encrypted items on a shared
 * queue that a background writer drains once a second into one .rcd file, which it renames to .abi
 * after its alive time. No-wait sends write one self-contained file per event. Every file begins
 * with the encrypted configuration record, and file writes return Uninit until _isConfig is set,
 * just as posting needs _isWebPostInit.
 */
using BusinessIntelligenceCollection.ProxyImpl;
using BusinessIntelligenceCollection.Transmission;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Web;

namespace BusinessIntelligenceCollection.Collection
{
    public class RecorderIOStaff
    {
        /// <summary>
        /// Queue entry pairing an event string that is already encrypted with a file name.
        /// </summary>
        private class EventStringToFileItem
        {
            public string filename;
            public string eventstring;
        };

        #region "ConstDefine"
        protected int _delayWriterTimeMS = 300;
        /// <summary>
        /// With the 1000 ms interval and 10000 ms alive time, the writer drains the queue ten
        /// times, at about 0, 1, ..., 9 seconds, before it closes and renames its file.
        /// </summary>
        protected int _WriterAliveTimeMS = 10000;
        protected int _WriterStoreIntervalTimeMS = 1000;

        /// <summary>
        /// Files keep the .rcd extension while being written and get .abi only after writing ends,
        /// so an .abi name marks a finished file.
        /// </summary>
        private readonly string RCD = ".rcd";
        private readonly string ABI = ".abi";
        #endregion

        #region "MemberVariable"

        /// <summary>
        /// Set under the queue lock when a writer is launched and cleared by that writer when it
        /// stops, so a new writer is started only when this reads false.
        /// </summary>
        private bool _IsEventWriterStarted;
        private string _fileName;
        private string _lastCloseFileName;
        /// <summary>
        /// Folder for record files; it defaults to the current directory and is joined to the file
        /// name with a backslash.
        /// </summary>
        protected string _location;
        protected TrackingManagerID _recordeID;

        private object _writeFileSectionLock = new object();
        /// <summary>
        /// Must be true before either file path accepts an event; otherwise those paths return
        /// Uninit without touching disk.
        /// </summary>
        protected bool _isConfig;

        /// <summary>
        /// Gates the HTTP post paths and makes the Combo methods choose posting over file writing.
        /// </summary>
        protected bool _isWebPostInit;

        protected bool _hasRpcService;

        #endregion

        #region "EventQueue"

        /// <summary>
        /// Non-generic queue shared by senders and the writer task; it is also the lock object that
        /// guards _IsEventWriterStarted.
        /// </summary>
        private Queue _OutputEventQueue;

        #endregion

        public RecorderIOStaff()
        {
            _isConfig = false;
            _isWebPostInit = false;
            _hasRpcService = false;
            _fileName = string.Empty;
            _lastCloseFileName = string.Empty;

            _location = @".\";

            _OutputEventQueue = new Queue();
        }

        /// <summary>
        /// Writes one event to its own file: the encrypted configuration record, then the encrypted
        /// event, then a rename from .rcd to .abi and a grant of full control to the built-in Users
        /// group. Any exception, including one from encryption or the rename, becomes FileIoError.
        /// For an empty event it returns Success without writing or renaming, after opening the
        /// .rcd file with FileMode.Append has already created it.
        /// </summary>
        private async Task<BIErrorCode> WriteEventItemToNewAbiAsync(string param)
        {
            return await Task.Run(async () =>
            {
                BIErrorCode ret = BIErrorCode.Success;
                // Seeded from a fresh GUID's hash so Random instances made in the same instant
                // still produce different numbers.
                Random random = new Random(Guid.NewGuid().GetHashCode());

                // Name is current UTC ticks, an underscore and a random number from 0 to 9998,
                // e.g. ticks T and random 42 give T_42.rcd under _location, so two files made in
                // the same tick rarely share a name.
                string fileName = string.Format(@"{0}\{1}_{2}{3}", _location, DateTime.UtcNow.Ticks, random.Next(0,9999),RCD);

                try
                {
                    using (FileStream fs = new FileStream(fileName, FileMode.Append))
                    {
                        if (string.IsNullOrEmpty(param))
                        {
                            // if event is not constructable, abort write
                            return ret;
                        }

                        AesDesktopEncryptDecrypt encryptor = new AesDesktopEncryptDecrypt(IUserConfiguration.Context.DeviceID);

                        fs.Seek(0, SeekOrigin.End);

                        string plainConfig = HitDataContract.Builder(IUserConfiguration.Context.ConfigurationInfo);
                        string encryptedConfig = await encryptor.Encrypt(plainConfig);
                        fs.Write(System.Text.Encoding.UTF8.GetBytes(encryptedConfig), 0, System.Text.Encoding.UTF8.GetBytes(encryptedConfig).Length);

                        string encryptedEventString = await encryptor.Encrypt(param);

                        fs.Write(System.Text.Encoding.UTF8.GetBytes(encryptedEventString), 0, System.Text.Encoding.UTF8.GetBytes(encryptedEventString).Length);

                        fs.Flush();
                        // Closed here, inside the using block, so the open handle does not block
                        // the File.Move that follows.
                        fs.Close();

                        //rename rcd to abi after data write done
                        File.Move(fileName, fileName.Replace(RCD, ABI));
                        // Permission is set on the renamed .abi path because the .rcd name no
                        // longer exists.
                        SetFilePermissionWithUserFullControl(fileName.Replace(RCD, ABI));
                    }
                }
                catch (Exception)
                {
                    ret = BIErrorCode.FileIoError;
                }

                return ret;
            });

        }
        
        /// <summary>
        /// Entry for no-wait sends: it writes directly only when _isConfig is set, and otherwise
        /// returns Uninit.
        /// </summary>
        private async Task<BIErrorCode> EventItemImmediatelyWriteToNewAbi(string eventitem, string fileName)
        {
            if (_isConfig)
            {
                return await WriteEventItemToNewAbiAsync(eventitem);
            }
            else
            {
                return BIErrorCode.Uninit;
            }
        }

        /// <summary>
        /// Reads the path's ACL through DirectoryInfo, adds an allow rule giving the built-in Users
        /// SID full control with container and object inheritance, and writes the ACL back. Any
        /// exception reaches the caller's catch.
        /// </summary>
        private void SetFilePermissionWithUserFullControl(string fullPath)
        {
            DirectoryInfo dInfo = new DirectoryInfo(fullPath);
            var dSecurity = dInfo.GetAccessControl();
            dSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            dInfo.SetAccessControl(dSecurity);
        }

        /// <summary>
        /// Background writer that creates one .rcd file, writes the encrypted configuration record,
        /// then drains the shared queue once per interval and appends each non-empty event until
        /// the alive time passes. It then renames the file to .abi. Being async void, it is not
        /// awaited by SendEventItemToWriterQueueAsync, and its exceptions are swallowed in this
        /// method.
        /// </summary>
        private async void EventWriter(Object state)
        {
            await Task.Run(async () =>
            {
                bool resetWriterDone = false;
                Random random = new Random(Guid.NewGuid().GetHashCode());

                string fileName = string.Format(@"{0}\{1}_{2}{3}", _location, DateTime.UtcNow.Ticks, random.Next(0, 9999), RCD);

                try
                {

                    AesDesktopEncryptDecrypt encryptor = new AesDesktopEncryptDecrypt(IUserConfiguration.Context.DeviceID);

                    string plainConfig = HitDataContract.Builder(IUserConfiguration.Context.ConfigurationInfo);
                    string encryptedConfig = await encryptor.Encrypt(plainConfig);

                    // Elapsed time is counted in interval steps, not read from a clock, so slow
                    // writes lengthen the writer's real lifetime.
                    int waitingtime = 0;

                    using (FileStream fs = new FileStream(fileName, FileMode.Append))
                    {

                        fs.Write(Encoding.UTF8.GetBytes(encryptedConfig), 0, Encoding.UTF8.GetBytes(encryptedConfig).Length);

                        while (waitingtime < _WriterAliveTimeMS)
                        {
                            // There is no delay before the first drain, so the item that started
                            // the writer is written at once.
                            if (waitingtime > 0)
                            {
                                await Task.Delay(_WriterStoreIntervalTimeMS);
                            }

                            waitingtime += _WriterStoreIntervalTimeMS;

                            object[] BIEventStringArray;

                            lock (_OutputEventQueue)
                            {
                                BIEventStringArray = _OutputEventQueue.ToArray();
                                _OutputEventQueue.Clear();

                                // The flag is cleared in the same lock that takes the final batch,
                                // so an event enqueued after this point starts a new writer
                                // instead of waiting in a queue that nobody drains.
                                if (waitingtime >= _WriterAliveTimeMS)
                                {
                                    _IsEventWriterStarted = false;
                                    resetWriterDone = true;
                                }
                            }

                            // The batch is written outside the lock so senders are not held up by
                            // file I/O.
                            if (BIEventStringArray.Count() > 0)
                            {
                                for (int idx = 0; idx < BIEventStringArray.Count(); idx++)
                                {
                                    var item = (EventStringToFileItem)BIEventStringArray[idx];

                                    if (!string.IsNullOrEmpty(item.eventstring))
                                    {
                                        fs.Seek(0, SeekOrigin.End);

                                        await fs.WriteAsync(Encoding.UTF8.GetBytes(item.eventstring), 0, Encoding.UTF8.GetBytes(item.eventstring).Length);
                                    }

                                }
                                fs.Flush();
                            }
                        }

                    }

                    //rename rcd to abi
                    File.Move(fileName, fileName.Replace(RCD, ABI));

                }
                catch (Exception)
                {
                }

                // Reached with the flag still set only when an exception ended the writer before
                // its final drain; clearing it lets the next send start a new writer, which picks
                // up items still in the queue.
                if (resetWriterDone == false)
                {
                    _IsEventWriterStarted = false;
                }
            });
        }

        /// <summary>
        /// Encrypts first, then under the queue lock enqueues the item and starts the writer if
        /// none is running. It returns Success once the item is queued, before anything reaches
        /// disk; an encryption exception faults the returned task.
        /// </summary>
        private async Task<BIErrorCode> SendEventItemToWriterQueueAsync(String param, String fileName)
        {
            AesDesktopEncryptDecrypt encryptor = new AesDesktopEncryptDecrypt(IUserConfiguration.Context.DeviceID);

            string encryptedEvent = await encryptor.Encrypt(param);

            EventStringToFileItem eventqueueitem = new EventStringToFileItem();
            eventqueueitem.filename = fileName;
            eventqueueitem.eventstring = encryptedEvent;

            lock (_OutputEventQueue)
            {
                _OutputEventQueue.Enqueue(eventqueueitem);

                if (_IsEventWriterStarted == false)
                {
                    _IsEventWriterStarted = true;
                    EventWriter(null);
                }
            }
            return BIErrorCode.Success;
        }

        /// <summary>
        /// Queued path: it needs _isConfig, otherwise it returns Uninit.
        /// </summary>
        private async Task<BIErrorCode> EventItemImmediatelyWriteToTemporaryRCD(string eventitem, string fileName)
        {
            if (_isConfig)
            {
                return await SendEventItemToWriterQueueAsync(eventitem, string.Empty);
            }
            else
            {
                return BIErrorCode.Uninit;
            }
        }


        /// <summary>
        /// Builds the event with the caller's appId and label and sends it through the queued
        /// writer. A count of 0 is sent as 1, here and in every public send, directly or through
        /// BISendEventExtHTTPPostAsync.
        /// </summary>
        public Task<BIErrorCode> BISendEventExt(BI_SUBJECTS subject, string category, BI_BEHAVIOR action, BI_PAGES page, string appId, string label, uint count = 1)
        {
            return Task.Run(async () =>
            {
                if (count == 0)
                {
                    count = 1;
                }

                string BIEventString = HitDataContract.Builder(subject, category, action, page, appId, label, count);

                return await EventItemImmediatelyWriteToTemporaryRCD(BIEventString, string.Empty);
            });
        }

        /// <summary>
        /// Same event as BISendEventExt, but written to its own .abi file; the task completes after
        /// that file is written.
        /// </summary>
        public Task<BIErrorCode> BISendEventExtNoWait(BI_SUBJECTS subject, string category, BI_BEHAVIOR action, BI_PAGES page, string appId, string label, uint count = 1)
        {
            return Task.Run(async () =>
            {
                if (count == 0)
                {
                    count = 1;
                }

                string BIEventString = HitDataContract.Builder(subject, category, action, page, appId, label, count);

                return await EventItemImmediatelyWriteToNewAbi(BIEventString, string.Empty);
            });
        }

        /// <summary>
        /// Posts through HttpClientTransmitter instead of writing a file, passing the app id as its
        /// integer value; returns Uninit when _isWebPostInit is false.
        /// </summary>
        public Task<BIErrorCode> BISendEventExtHTTPPostAsync(BI_SUBJECTS subject, string category, BI_BEHAVIOR action, BI_PAGES page, DEFAULT_APPID AppId, string label, uint count = 1)
        {
            return Task.Run(async () =>
            {
                if (count == 0)
                {
                    count = 1;
                }

                if (_isWebPostInit)
                {
                    return await HttpClientTransmitter.Context.BIHTTPPost(subject, category, action, page, (int)AppId, label, count);
                }
                else
                {
                    return BIErrorCode.Uninit;
                }
            });
        }

        /// <summary>
        /// Uses the General app id formatted as a number, "0", and an empty label, then queues the
        /// event.
        /// </summary>
        public Task<BIErrorCode> BISendEvent(BI_SUBJECTS subject, string category, BI_BEHAVIOR action, BI_PAGES page, uint count = 1)
        {
            return Task.Run(async () =>
            {
                if (count == 0)
                {
                    count = 1;
                }

                string BIEventString = HitDataContract.Builder(subject, category, action, page, $"{DEFAULT_APPID.General:D}", string.Empty, count);

                return await EventItemImmediatelyWriteToTemporaryRCD(BIEventString, string.Empty);
            });
        }

        /// <summary>
        /// No-wait form of BISendEvent, which writes one file per event.
        /// </summary>
        public Task<BIErrorCode> BISendEventNoWait(BI_SUBJECTS subject, string category, BI_BEHAVIOR action, BI_PAGES page, uint count = 1)
        {
            return Task.Run(async () =>
            {
                if (count == 0)
                {
                    count = 1;
                }

                string BIEventString = HitDataContract.Builder(subject, category, action, page, $"{DEFAULT_APPID.General:D}", string.Empty, count);

                return await EventItemImmediatelyWriteToNewAbi(BIEventString, string.Empty);
            });
        }

        /// <summary>
        /// Shorthand for the Ext post with the General app id and an empty label.
        /// </summary>
        public Task<BIErrorCode> BISendEventHTTPPostAsync(BI_SUBJECTS subject, string category, BI_BEHAVIOR action, BI_PAGES page, uint count = 1)
        {
            return BISendEventExtHTTPPostAsync(subject, category, action, page, DEFAULT_APPID.General, string.Empty, count);
        }

        /// <summary>
        /// Posts when web posting is initialized; otherwise it falls back to the queued writer,
        /// which returns Uninit if _isConfig is also false.
        /// </summary>
        public async Task<BIErrorCode> BISendEventCombo(BI_SUBJECTS subject, string category, BI_BEHAVIOR action, BI_PAGES page, uint count = 1)
        {
            return await Task.Run(async () =>
            {
                if (_isWebPostInit)
                {
                    return await BISendEventExtHTTPPostAsync(subject, category, action, page, DEFAULT_APPID.General, string.Empty, count);
                }
                else
                {
                    if (count == 0)
                    {
                        count = 1;
                    }

                    string BIEventString = HitDataContract.Builder(subject, category, action, page, $"{DEFAULT_APPID.General:D}", string.Empty, count);

                    return await EventItemImmediatelyWriteToTemporaryRCD(BIEventString, string.Empty);
                }
            });
        }

        /// <summary>
        /// Same choice as BISendEventCombo, but the fallback writes a separate .abi file for this
        /// event.
        /// </summary>
        public async Task<BIErrorCode> BISendEventNoWaitCombo(BI_SUBJECTS subject, string category, BI_BEHAVIOR action, BI_PAGES page, uint count = 1)
        {
            return await Task.Run(async () =>
            {
                if (_isWebPostInit)
                {
                    return await BISendEventExtHTTPPostAsync(subject, category, action, page, DEFAULT_APPID.General, string.Empty, count);
                }
                else
                {
                    if (count == 0)
                    {
                        count = 1;
                    }

                    string BIEventString = HitDataContract.Builder(subject, category, action, page, $"{DEFAULT_APPID.General:D}", string.Empty, count);

                    return await EventItemImmediatelyWriteToNewAbi(BIEventString, string.Empty);
                }
            });
        }
    }
}
