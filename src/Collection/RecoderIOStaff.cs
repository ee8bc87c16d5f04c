/*
 * Records business-intelligence hits to local files under _location. A current .rcd file, named
 * from UTC ticks and started with a configuration line, is rotated by a one-shot five-minute timer
 * that renames it to .abi and starts a new one. Each event or configuration hit goes through
 * EnqueueImmediatelyHit, which writes it, encrypted after the encrypted configuration, into its
 * own randomly named .rcd file that is then renamed to .abi. All file work runs on pool tasks
 * tracked by RunDispatchingTask, which records the last result code and swallows exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using BusinessIntelligenceCollection.ProxyImpl;

namespace BusinessIntelligenceCollection.Collection
{
    public class RecoderIOStaff : IRecoderIOStaff
    {
        /// <summary>
        /// Serializes Close, so the timer check, dispose and rename request run one caller at a
        /// time.
        /// </summary>
        private object _closeRecorderLock = new object();
        /// <summary>
        /// Tasks still running, guarded by locking the list itself in RunDispatchingTask.
        /// </summary>
        private readonly IList<Task> _dispatchingTasks;
        private Timer _changeFileNameTimer;
        private DateTime _startTime;
        private string _fileName;
        /// <summary>
        /// Name most recently passed to the rename path; it is cleared on resume.
        /// </summary>
        private string _lastCloseFileName;
        protected string _location;
        private readonly string RCD = ".rcd";
        private readonly string ABI = ".abi";
        private BIErrorCode _result;

        protected TrackingManagerID _recordeID;
        protected bool _isConfig;
        protected bool _hasRpcService;

        public RecoderIOStaff() : base()
        {
            this._isConfig = false;
            this._hasRpcService = false;
            this._dispatchingTasks = new List<Task>();
            this._fileName = string.Empty;
            this._lastCloseFileName = string.Empty;
            this._result = BIErrorCode.Success;
            this._location = @".\";
        }

        /// <summary>
        /// Starts a new current file and arms the rotation timer. The name is the UTC tick count,
        /// for example \637000000000000000.rcd, and the file first gets the current configuration
        /// as one UTF-8 line ending in a space and CRLF. Being async void, callers do not wait for
        /// this write. The finally block runs even when the write fails, so the timer is re-armed
        /// anyway.
        /// </summary>
        protected async void InitTimer()
        {
            _startTime = DateTime.UtcNow;
            _fileName = string.Format(@"\{0}{1}", _startTime.Ticks, RCD);
            try
            {
                using (var file = new FileStream(_location + _fileName, FileMode.Append))
                {
                    file.Seek(0, SeekOrigin.End);
                    string plainConfig = HitDataContract.Builder(IUserConfiguration.Context.ConfigurationInfo);
                    plainConfig += " \r\n";
                    byte[] plainConfigBytes = Encoding.UTF8.GetBytes(plainConfig);
                    await file.WriteAsync(plainConfigBytes, 0, plainConfigBytes.Length);
                }
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                if (_changeFileNameTimer != null)
                {
                    _changeFileNameTimer.Dispose();
                    _changeFileNameTimer = null;
                }
                // Due time 5*60*1000 = 300000 ms with period 0 fires once; TimerExpireHandler
                // chains the next cycle by calling InitTimer again.
                _changeFileNameTimer = new Timer(TimerExpireHandler, null, 5 * 60 * 1000, 0);
            }
        }

        private void TimerExpireHandler(object state)
        {
            // Passes the current file name with no target file, so it is renamed to .abi.
            WriteDown(_fileName);
            // The rename is not awaited, so the new file can be started before it finishes.
            InitTimer();
        }

        /// <summary>
        /// Drops null or empty text; otherwise hands off to EnqueueImmediatelyHit without awaiting
        /// it, so the caller never sees the error code.
        /// </summary>
        private void WriteDown(string info, string fileName = null)
        {
            if (string.IsNullOrEmpty(info))
            {
                return;
            }
            EnqueueImmediatelyHit(info, fileName);
        }

        private async Task<BIErrorCode> EnqueueImmediatelyHit(string param, string fileName)
        {
            // With no target file the text is the name of a finished .rcd file, which is renamed.
            return await RunDispatchingTask(fileName == null ? DispatchIOImmediateHitAsync(param) : DispatchIOImmediateHitWin32Async(param));
        }

        /// <summary>
        /// Builds a hit from the shared configuration; because _fileName is non-null this takes the
        /// encrypted new-file path, not an append to the current file.
        /// </summary>
        protected Task<BIErrorCode> CustomerConfiguration()
        {
            return Task.Run(async () =>
            {
                return await EnqueueImmediatelyHit(HitDataContract.Builder(IUserConfiguration.Context.ConfigurationInfo), _fileName);
            });
        }

        /// <summary>
        /// Event-handler form that ignores senders that are not UserConfiguration and dispatches
        /// the sender's configuration the same way.
        /// </summary>
        private async void CustomerConfiguration(object sender, EventArgs e)
        {
            UserConfiguration config = sender as UserConfiguration;
            if (config != null)
            {
                await Task.Run(async () =>
                {
                    return await EnqueueImmediatelyHit(HitDataContract.Builder(config), _fileName);
                });
            }
        }

        /// <summary>
        /// Registers the task while it runs, awaits it and removes it afterwards. A faulted task is
        /// swallowed and reported as Success, since ret keeps its initial value.
        /// </summary>
        private async Task<BIErrorCode> RunDispatchingTask(Task<BIErrorCode> newDispatchingTask)
        {
            lock (_dispatchingTasks)
            {
                _dispatchingTasks.Add(newDispatchingTask);
            }

            BIErrorCode ret = BIErrorCode.Success;
            try
            {
                ret = await newDispatchingTask;
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (_dispatchingTasks)
                {
                    // _result holds the last finished task's code; each call returns its own ret.
                    _result = ret;
                    _dispatchingTasks.Remove(newDispatchingTask);
                }
            }
            return ret;
        }

        private async Task<BIErrorCode> DispatchIOImmediateHitWithFileAsync(string param, string fileName)
        {
            return await Task.Run(async () =>
            {
                BIErrorCode ret = BIErrorCode.Success;
                try
                {
                    if (_lastCloseFileName == fileName)
                    {
                        return ret;
                    }
                    using (var file = new FileStream(_location + fileName, FileMode.Append))
                    {
                        if (string.IsNullOrEmpty(param))
                        {
                            return ret;
                        }
                        file.Seek(0, SeekOrigin.End);
                        param += " \r\n";
                        await file.WriteAsync(Encoding.UTF8.GetBytes(param), 0, Encoding.UTF8.GetBytes(param).Length);
                        file.Flush();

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
        /// Renames a finished .rcd file to .abi by swapping the extension, for example \123.rcd
        /// becomes \123.abi. If that target already exists, the name gets a 1_ prefix instead. Any
        /// IO exception, such as a missing source, yields FileIoError. Empty input does nothing and
        /// returns Success.
        /// </summary>
        private async Task<BIErrorCode> DispatchIOImmediateHitAsync(string param)
        {
            return await Task.Run(() =>
            {
                BIErrorCode ret = BIErrorCode.Success;
                try
                {
                    if (!string.IsNullOrEmpty(param))
                    {
                        // Set before the move, so it holds the name even if the move fails.
                        _lastCloseFileName = param;
                        if (File.Exists(_location + param.Replace(RCD, ABI)))
                        {
                            File.Move(_location + param, _location + "1_" + param.Replace(RCD, ABI));
                        }
                        else
                        {
                            File.Move(_location + param, _location + param.Replace(RCD, ABI));
                        }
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
        /// Writes one hit into a fresh file and publishes it. The name combines UTC ticks with a
        /// random number from 0 to 98, for example 637000000000000000_42.rcd. The configuration and
        /// the hit are each encrypted with an AesDesktopEncryptDecrypt built from the device ID and
        /// written back to back with no separator. The file is then closed and renamed to .abi.
        /// </summary>
        private async Task<BIErrorCode> DispatchIOImmediateHitWin32Async(string param)
        {
            return await Task.Run(async () =>
            {
                BIErrorCode ret = BIErrorCode.Success;
                Random rd = new Random(Guid.NewGuid().GetHashCode());
                string fileName = $"{_location}\\{DateTime.UtcNow.Ticks}_{rd.Next(0, 99)}{RCD}";
                try
                {
                    using (var file = new FileStream(fileName, FileMode.Append))
                    {
                        // Empty text returns Success but leaves behind the empty .rcd file that
                        // the FileStream has already created.
                        if (string.IsNullOrEmpty(param))
                        {
                            return ret;
                        }

                        var aes = new AesDesktopEncryptDecrypt(IUserConfiguration.Context.DeviceID);

                        file.Seek(0, SeekOrigin.End);
                        string plainConfig = HitDataContract.Builder(IUserConfiguration.Context.ConfigurationInfo);
                        string paramEncrypt = await aes.Encrypt(plainConfig);
                        file.Write(Encoding.UTF8.GetBytes(paramEncrypt), 0, Encoding.UTF8.GetBytes(paramEncrypt).Length);
                        paramEncrypt = await aes.Encrypt(param);
                        file.Write(Encoding.UTF8.GetBytes(paramEncrypt), 0, Encoding.UTF8.GetBytes(paramEncrypt).Length);
                        file.Flush();
                        // The handle is released here so that the rename on the next line can move
                        // the file.
                        file.Close();
                        File.Move(fileName, fileName.Replace(RCD, ABI));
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
        /// Clears the last-renamed name and, when configured, starts a fresh file and timer.
        /// </summary>
        protected void OnResuming(object sender, object e)
        {
            this._lastCloseFileName = string.Empty;
            if (this._isConfig == false)
            {
                return;
            }
            this.InitTimer();
        }

        /// <summary>
        /// Does nothing unless _isConfig is set. A rename is queued only while a timer exists, so a
        /// second Close finds it null and does nothing.
        /// </summary>
        public void Close()
        {
            if (this._isConfig == false)
            {
                return;
            }
            lock (_closeRecorderLock)
            {
                try
                {
                    if (this._changeFileNameTimer != null)
                    {
                        this._changeFileNameTimer.Dispose();
                        this._changeFileNameTimer = null;
                        // Fire-and-forget rename of the current file to .abi; Close returns before it
                        // finishes.
                        Task.Run(async () =>
                        {
                            return await EnqueueImmediatelyHit(_fileName, null);
                        });
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Default overload: {0:D} formats the enum value as its decimal number for the appId, with
        /// an empty label.
        /// </summary>
        public Task<BIErrorCode> BISendEvent(BI_SUBJECTS subject, string catalog, BI_BEHAVIOR action, BI_PAGES page, uint count = 1)
        {
            return BISendEventExt(subject, catalog, action, page,
                                    string.Format("{0:D}", DEFAULT_APPID.MyBRIVERIA),
                                    "", count);
        }

        public Task<BIErrorCode> BISendEventExt2(BI_SUBJECTS subject, string catalog, BI_BEHAVIOR action, BI_PAGES page, string appId, uint count = 1)
        {
            return null;
        }

        /// <summary>
        /// Builds the hit on a pool thread and dispatches it through EnqueueImmediatelyHit; the
        /// returned code is that call's own result.
        /// </summary>
        public Task<BIErrorCode> BISendEventExt(BI_SUBJECTS subject, string catalog, BI_BEHAVIOR action, BI_PAGES page, string appId, string label, uint count = 1)
        {
            return Task.Run(async () =>
                {
                    return await EnqueueImmediatelyHit(HitDataContract.Builder(subject, catalog, action, page, appId, label, count), _fileName);
                });
        }
    }

    interface IRecoderIOStaff
    {
        void Close();
    }
}
