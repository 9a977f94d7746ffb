/*
 * Drives a Windows Bluetooth LE GATT link as a byte-stream ICommClient. Connecting resolves a
 * service plus a notify and a write characteristic from the settings. Notifications land in a
 * shared read buffer through OnValueChanged, while writes are cut into 20-byte packets and sent
 * with response. Execute sends a command and polls that buffer until the reply ends on the
 * policy's end marker, a receive-idle gap or a timeout; ExecuteScalar does the same wait without
 * sending. Both run under one lock and reconnect first when the link is closed, and Close clears
 * the open flag and the GATT objects they depend on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using Selbera.Comm.Commander;
using Selbera.Comm.Core;
using Selbera.IO.BLECommon;

namespace Selbera.IO.Win10BLE
{
    public class WindowsBLECommClient : ICommClient
    { 
        #region 属性

        CommSettings _Settings;
        /// <summary>
        /// Raised from OnValueChanged with each notification's bytes, on the notification callback
        /// thread, after the same bytes are appended to the read buffer.
        /// </summary>
        public event DataReceivedEventHandler DataReceived;
        public CommSettings Settings
        {
            get { return _Settings; }
        }
        GattDeviceService _CommunicationService;
        /// <summary>
        /// 一次性发送的数据最大长度
        /// </summary>
        public byte MTU
        {
            // Fixed packet size used by WriteAsync to split payloads; it is not negotiated with
            // the device.
            get { return 20; }
        }

        /// <summary>
        /// Both stay null until BLEGATTConnect resolves them and are nulled again by Close;
        /// WriteAsync and the connect check depend on them being set.
        /// </summary>
        GattCharacteristic _NotifyCharacteristic;
        GattCharacteristic _WriteCharacteristic;

        /// <summary>
        /// Shared between the notification callback, which appends, and Read, Execute and
        /// ExecuteScalar, which drain and clear it.
        /// </summary>
        DataBuffer<byte> _ReadBuffers = new DataBuffer<byte>(4096);

        /// <summary>
        /// Seconds: BLEGATTConnect and Close wait this many seconds for their background task, and
        /// Connect keeps retrying for three times this value.
        /// </summary>
        public int GATTTimeOut { get => _GATTTimeOut; set => _GATTTimeOut = value; }
        int _GATTTimeOut = 5;

        public BluetoothLEDevice DeviceHandle { set; get; }

        public bool IsOpen => _IsOpen;
        bool _IsOpen = false;

        public int Available
        {
            get { return _ReadBuffers.Available; }
        }
        public int ReadBufferSize
        {
            // These four properties forward to Settings, so the settings object must be assigned
            // before they are used.
            get { return Settings.ReadBufferSize; }
            set { Settings.ReadBufferSize = value; }
        }
        public int ReadTimeout
        {
            get { return Settings.ReadTimeout; }
            set { Settings.ReadTimeout = value; }
        }
        public int WriteBufferSize
        {
            get { return Settings.WriteBufferSize; }
            set { Settings.WriteBufferSize = value; }
        }
        public int WriteTimeout
        {
            get { return Settings.WriteTimeout; }
            set { Settings.WriteTimeout = value; }
        }

      

        /// <summary>
        /// Service UUIDs that switch on needReConfig in BLEGATTConnect; matched with exact,
        /// case-sensitive string equality against the configured ServiceUuid.
        /// </summary>
        List<string> _v3UseAtConnectServices = new List<string>() 
        {
            "00001901-2E19-2023-0802-180000000000"
        };

        /// <summary>
        /// True only when the settings are BLECommSettings and the ServiceUuid equals the ATC
        /// service UUID regardless of letter case; null settings or a null UUID give false. It adds
        /// the prompt wait in ConnectOnce and raises GATTTimeOut to 8.
        /// </summary>
        bool _Is810
        {
            get
            {
                var settings = Settings as BLECommSettings;
                return settings?.ServiceUuid?.ToUpper().Equals(BLEUuids.ATC_COMMUNICATION_SERVICE.ToString().ToUpper()) ?? false;
            }
        }

        /// <summary>
        /// Serialises Execute and ExecuteScalar so one request owns the read buffer at a time;
        /// Locker exposes it so callers can join the same lock.
        /// </summary>
        private object _lock = new object();

        public object Locker
        {
            get { return _lock; }
        }

        /// <summary>
        /// Used by the overloads that take no policy; it stays null until assigned.
        /// </summary>
        iPolicy policy;
        public iPolicy Policy
        {
            get { return policy; }
            set { policy = value; }
        }

        #endregion

        #region 构造函数
        public WindowsBLECommClient(ulong address, string serviceUuid, string notifycharacteristicUuid, string writecharacteristicUuid)
        {
            SetCommSettings(new BLECommSettings(address, serviceUuid, notifycharacteristicUuid, writecharacteristicUuid));
        }
        public WindowsBLECommClient(ulong address, string serviceUuid, string notifycharacteristicUuid, string writecharacteristicUuid, int advVersion)
        {
            SetCommSettings(new BLECommSettings(address, serviceUuid, notifycharacteristicUuid, writecharacteristicUuid, advVersion));
        }
        /// <summary>
        /// The same UUID is resolved for both roles, so notifications and writes go through one
        /// characteristic.
        /// </summary>
        public WindowsBLECommClient(ulong address, string serviceUuid, string notifyandwritecharacteristicUuid)
            : this(address, serviceUuid, notifyandwritecharacteristicUuid, notifyandwritecharacteristicUuid)
        { }

        public WindowsBLECommClient(CommSettings settings)
        {
            SetCommSettings(settings);
        }
        /// <summary>
        /// Leaves Settings null; SetCommSettings must run before connecting, or BLEGATTConnect
        /// returns false and the buffer-size properties throw.
        /// </summary>
        public WindowsBLECommClient()
        { }
        #endregion

        #region 连接管理

        public void SetCommSettings(CommSettings value)
        {
            _Settings = value;
        }
        /// <summary>
        /// Retries single attempts until one opens the link or 3 × GATTTimeOut seconds pass, e.g.
        /// 15 s with the default 5. The elapsed time is only checked between attempts, so a late
        /// attempt can run past that bound. If the link is already open it returns true without
        /// trying.
        /// </summary>
        public bool Connect()
        {
            var time = DateTime.Now;
            while (DateTime.Now - time < new TimeSpan(0, 0, GATTTimeOut * 3) && !_IsOpen)
            {
                ConnectOnce();
            }
            return IsOpen;
        }
        /// <summary>
        /// One attempt only, with no retry loop; Execute and ExecuteScalar use it when they find
        /// the link closed.
        /// </summary>
        public bool ReConnect()
        {
            this.ConnectOnce();
            return this.IsOpen;
        }

        private void ConnectOnce()
        {
            // The flag is overwritten with this attempt's result, so a failed attempt also marks
            // the link closed.
            _IsOpen = BLEGATTConnect();
            // For the ATC service the device may send a prompt text after connecting; the loop
            // reads every 1.5 s while the text read still holds that prompt. Reads land at about
            // 1.5, 3.0 and 4.5 s, and the 4 s check follows each read, so the third read always
            // ends the wait as a failure even if it lacks the prompt. A null read ends it early as
            // success.
            if (_Is810)
            {
                var time = DateTime.Now;
                var isContinue = true;
                byte[] data = null;
                do
                {
                    Thread.Sleep(1500);
                    Read(out data);
                    if (DateTime.Now - time > new TimeSpan(0, 0, 4))
                    {
                        isContinue = false;
                        break;
                    }
                }
                while (data != null && Encoding.UTF8.GetString(data).Contains("CODE?" + "\r\n"));
                _IsOpen &= isContinue;
            }
            // Paid after every attempt, successful or not.
            Thread.Sleep(500);
        }

        /// <summary>
        /// 本地BLE Gatt连接到设备
        /// </summary>
        /// <returns>成功与否</returns>
        private bool BLEGATTConnect()
        {
            try
            {
                var settings = Settings as BLECommSettings;
                // Returns false without connecting when the settings are not BLECommSettings.
                if (Settings != null && settings != null)
                {
                    // For services in _v3UseAtConnectServices, the slower reconnect path below is
                    // forced whenever the cached connection returns a different service than the
                    // configured one. A client whose characteristics are not resolved yet, such as
                    // a new client of a device that another client holds, takes that path too.
                    var needReConfig =
                        _v3UseAtConnectServices.Any(t => t == settings.ServiceUuid);
                    // The raised timeout stays on this instance and also lengthens later Close
                    // waits and the Connect retry window.
                    if (_Is810) GATTTimeOut = 8;

                    var cancellationTokenSource =
                        new System.Threading.CancellationTokenSource();

                    // The connection runs on a thread-pool task so the blocking caller can bound
                    // it with GATTTimeOut below.
                    var task =
                        Task.Run(async () =>
                        {
                            try
                            {
                                // First tries the helper's connection by device id; a null or
                                // failed status clears the handle and service so the slower path
                                // below runs.
                                var status =
                                   await BluetoothConnectionHelper.ConnectDeviceGuidAsync(settings.DeviceId);
                                if (null == status ||
                                    GattCommunicationStatus.Success != status.CommunicationStatus)
                                {
                                    DeviceHandle = null;
                                    _CommunicationService = null;
                                }
                                else
                                {
                                    _CommunicationService = status.CommunicationService;
                                    DeviceHandle = status.DeviceHandle;
                                }
                                // The slower path also runs while either characteristic is still
                                // null, as on the first connect of this instance.
                                if (_CommunicationService == null ||
                                    _NotifyCharacteristic == null || _WriteCharacteristic == null ||
                                    needReConfig && _CommunicationService.Uuid != Guid.Parse(Settings.ServiceUuid))
                                {

                                    Trace.WriteLine("BLEConnect重新连接");
                                    // AdvVersion 3 asks for a live service query; other versions
                                    // accept cached results.
                                    var result = await BluetoothConnectionHelper.ConnectDeviceAsync(
                                        settings.AdvVersion != 3 ? GattServicesQueryType.Cache :
                                        GattServicesQueryType.Live);
                                    // A null result ends the attempt as a failure without touching
                                    // the fields set above.
                                    if (result == null)return false;
                                    DeviceHandle = result.DeviceHandle;
                                    _CommunicationService = DeviceHandle.GetGattService(Guid.Parse(Settings.ServiceUuid));
                                    // In this branch the characteristics come from the first
                                    // service whose UUID differs from the configured one, not from
                                    // _CommunicationService. If no characteristic matches,
                                    // FirstOrDefault yields null, the subscription throws, and the
                                    // catch below returns false.
                                    if (settings.AdvVersion == 3 && result.DeviceServices.Any(i => i.Uuid != Guid.Parse(settings.ServiceUuid)))
                                    {
                                        var service = result.DeviceServices.FirstOrDefault(i => i.Uuid != Guid.Parse(settings.ServiceUuid));
                                        _NotifyCharacteristic = service.GetCharacteristics(Guid.Parse(settings.CharacteristicUuid)).FirstOrDefault();
                                        // Removed before added, as in the branch below.
                                        _NotifyCharacteristic.ValueChanged -= OnValueChanged;
                                        _NotifyCharacteristic.ValueChanged += OnValueChanged;
                                        _WriteCharacteristic = service.GetCharacteristics(Guid.Parse(settings.WriteCharacteristicUuid)).FirstOrDefault();
                                    }
                                    else
                                    {
                                        var notifyResult =
                                        await _CommunicationService.GetCharacteristicsForUuidAsync(Guid.Parse(Settings.CharacteristicUuid));

                                        // A failed lookup leaves null here, and the next line then
                                        // throws into the catch, so the attempt returns false.
                                        _NotifyCharacteristic = notifyResult.Status == GattCommunicationStatus.Success ?
                                            notifyResult.Characteristics[0] : null;

                                        // Detaching first keeps a single subscription across
                                        // reconnects; a handler attached twice would append every
                                        // notification to the read buffer twice.
                                        _NotifyCharacteristic.ValueChanged -= OnValueChanged;
                                        _NotifyCharacteristic.ValueChanged += OnValueChanged;

                                        var writeResult =
                                        await _CommunicationService.GetCharacteristicsForUuidAsync(Guid.Parse(Settings.WriteCharacteristicUuid));

                                        _WriteCharacteristic = writeResult.Status == GattCommunicationStatus.Success ?
                                            writeResult.Characteristics[0] : null;
                                    }

                                }
                                else
                                {
                                    Debug.WriteLine("已经连接广播..");
                                }
                                // Both characteristics and a device handle are required; any
                                // missing one fails the attempt.
                                if (DeviceHandle == null ||
                                    _NotifyCharacteristic == null ||
                                    _WriteCharacteristic == null)
                                {
                                    return false;
                                }
                                await Task.Delay(500);
                                // The read's result is discarded; only an exception from it,
                                // caught below, turns the attempt into false.
                                await _WriteCharacteristic.ReadValueAsync();
                                return true;
                            }
                            catch
                            {
                                Debug.WriteLine("连接时出现异常...");
                                return false;
                            }
                        });
                    // Blocks the caller for at most GATTTimeOut seconds. On timeout the task is
                    // left running, Close clears the link state and false is returned.
                    if (Task.WhenAny(task, Task.Delay(GATTTimeOut * 1000)).Result == task)
                    {
                        return task.Result;
                    }
                    cancellationTokenSource.Cancel();
                    Debug.WriteLine("#BLE尝试连接超时...");
                    Close();
                    return false;
                }
                return false;
            }
            catch
            {
                Debug.WriteLine("#BLE尝试连接异常...");
                Close();
                return false;
            }
        }

        /// <summary>
        /// Runs on the notification thread, concurrently with the polling loops, and feeds both the
        /// read buffer and DataReceived.
        /// </summary>
        private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            //Reader the value from the buffer
            byte[] data;

            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out data);
            _ReadBuffers.Write(data);
            DataReceived?.Invoke(this, data);
            Debug.WriteLine("接收数据: " + DateTime.Now.ToString("HH:mm:ss.fff") + ":" + Encoding.UTF8.GetString(data));
        }

        public void ClearAllBuffer()
        {
            ClearInBuffer();
            ClearOutBuffer();
        }
        public void ClearInBuffer()
        {
            _ReadBuffers.Clear();
        }
        /// <summary>
        /// Writes go straight to the characteristic without local buffering, so there is nothing to
        /// clear here.
        /// </summary>
        public void ClearOutBuffer()
        {
        }
        #endregion

        #region IO Operate
        /// <summary>
        /// 读取并不会清空剩余的数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public int Read(out byte[] data)
        {
            // A null result from the buffer is reported as zero bytes read.
            _ReadBuffers.Read(out data);
            return data == null ? 0 : data.Length;
        }

        /// <summary>
        /// 读取并不会清空剩余的数据
        /// </summary>
        /// <param name="data"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public int Read(out byte[] data, int count)
        {
            _ReadBuffers.Read(out data, count);
            return data == null ? 0 : data.Length;
        }

        /// <summary>
        /// 直接添加一个同步操作包装
        /// </summary>
        /// <param name="data"></param>
        public void Write(byte[] data)
        {
            // Blocks the caller on WriteAsync through AsyncToSyncHelper, passing 3000 as that
            // helper's wait value.
            AsyncToSyncHelper.AsyncToSync<byte[]>(WriteAsync, data, 3000);
        }

        public void Write(byte[] data, int offset)
        {
            // An offset at or past the end sends nothing; e.g. 10 bytes with offset 4 sends the
            // last 6.
            if (data.Length <= offset) return;
            var buffer = new byte[data.Length - offset];
            Array.Copy(data, offset, buffer, 0, buffer.Length);
            Write(buffer);
        }
        public void Write(byte[] data, int offset, int count)
        {
            // A range past the end sends nothing silently; e.g. 10 bytes, offset 4, count 6 sends
            // 6 bytes, while count 7 sends none.
            if (data.Length < offset + count) return;
            var buffer = new byte[count];
            Array.Copy(data, offset, buffer, 0, buffer.Length);
            Write(buffer);
        }

        public void Close()
        {
            // The flag is cleared first, so the next Execute or ExecuteScalar reconnects even if
            // disposal stalls.
            _IsOpen = false;
            var task = Task.Run(() =>
            {
                Debug.WriteLine("#BLE正在释放连接..");
                _CommunicationService?.Dispose();
                _NotifyCharacteristic = null;
                _WriteCharacteristic = null;
                _CommunicationService = null;
                DeviceHandle?.Dispose();
                DeviceHandle = null;
                Debug.WriteLine("#BLE连接释放成功，10秒后可重新连接..");
                return true;
            });
            // If disposal does not finish within GATTTimeOut seconds, the references are dropped
            // on this thread anyway so the next connect starts from nulls.
            if (Task.WhenAny(task, Task.Delay(GATTTimeOut * 1000)).Result != task)
            {
                Debug.WriteLine("##BLE释放异常...");
                DeviceHandle = null;
                _CommunicationService = null;
                _NotifyCharacteristic = null;
                _WriteCharacteristic = null;
            }
            Debug.WriteLine("设备已关闭..");
        }

        public void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sends whole MTU packets first, then the remainder; e.g. 45 bytes gives packNum 2 and
        /// remainder 5, so it sends bytes 0–19, 20–39 and then a 5-byte packet. An empty array
        /// sends nothing. A non-success status stops the send silently, and any exception,
        /// including awaiting a null task when the write characteristic is missing, closes the
        /// link.
        /// </summary>
        public async Task WriteAsync(byte[] data)
        {
            try
            {
                var writeOption = GattWriteOption.WriteWithResponse;
                //判断发送的MTU包数
                var packNum = data.Length / MTU;
                //余数
                var remainder = data.Length % MTU;
                //MTU的buffer
                var buf = new byte[MTU];
                for (var i = 0; i < packNum; i++)
                {
                    Array.Copy(data, i * MTU, buf, 0, MTU);
                    IBuffer writer = CryptographicBuffer.CreateFromByteArray(buf);
                    Debug.WriteLine("发送数据：" + DateTime.Now.ToString("HH:mm:ss.fff") + " " + Encoding.ASCII.GetString(buf));
                    var result =
                        await _WriteCharacteristic?.WriteValueAsync(writer, writeOption);
                    if (GattCommunicationStatus.Success != result)
                    {
                        return;
                    }
                    writer = null;
                }
                if (remainder > 0)
                {
                    buf = new byte[remainder];
                    Array.Copy(data, packNum * MTU, buf, 0, remainder);
                    IBuffer writer = CryptographicBuffer.CreateFromByteArray(buf);
                    Debug.WriteLine("发送数据：" + DateTime.Now.ToString("HH:mm:ss.fff") + " " + Encoding.ASCII.GetString(buf));
                    var result =
                        await _WriteCharacteristic?.WriteValueAsync(writer, writeOption);
                    if (GattCommunicationStatus.Success != result)
                    {
                        return;
                    }
                    writer = null;
                }
                buf = null;
            }
            catch
            {
                Close();
            }

        }

        #endregion

        public iResult Execute(iCommand command)
        {
            return Execute(command, this.Policy);
        }
        /// <summary>
        /// Unlike ExecuteScalar, policy is not checked for null here and must be set. A null Data
        /// returns an empty result without taking the lock.
        /// </summary>
        public iResult Execute(iCommand command, iPolicy policy)
        {
            if (command.Data == null)
                return new iResult();
            lock (_lock)
            {
                if (!IsOpen)
                {
                    Debug.WriteLine("BLE设备连接断开，正在重新建立连接" + DateTime.Now.ToString("HH:mm:ss.fff"));
                    if (!ReConnect())
                    {
                        return new iResult();
                    }
                }
                // Each try clears stale input, resends the command and waits again; a policy count
                // below 1 still gives one try.
                var tryCount = policy.TryCount;
                if (tryCount < 1)
                    tryCount = 1;
                var count = 0;
                while (count++ < tryCount)
                {
                    ClearAllBuffer();
                    Write(command.Data);

                    var cache = new List<byte>();

                    //请求时间
                    var requestTime = DateTime.Now;
                    //相应时间
                    var responseTime = DateTime.Now;
                    //是否收到数据
                    var isRecvData = false;
                    var showRequestTime = DateTime.Now;
                    //等待响应
                    while (true)
                    {
                        Thread.Sleep(10);
                        if (!_ReadBuffers.IsEmpty())
                        {

                            byte[] buf;
                            var nread = Read(out buf);
                            if (nread > 0)
                            {
                                // Until the first useful byte arrives, leading bytes that are
                                // end-marker characters are skipped. With Eof "\r\n" and a chunk
                                // "\r\nOK", i is 2, so the cache becomes "OK". A chunk made only
                                // of marker characters leaves the cache empty and neither marks
                                // data received nor resets the idle clock.
                                if (policy.Eof != null && policy.Eof.Length != 0 && cache.Count == 0)
                                {
                                    for (int i = 0; i < buf.Length; i++)
                                    {
                                        if (!policy.Eof.Contains((char)buf[i]))
                                        {
                                            cache.AddRange(buf);
                                            cache.RemoveRange(0, i);
                                            break;
                                        }
                                    }
                                    if (cache.Count == 0)
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    cache.AddRange(buf);
                                }
                                responseTime = DateTime.Now;
                                // Only this assignment is conditional; the braced block after it
                                // runs for every chunk read.
                                if (!isRecvData)
                                    isRecvData = true;
                                {
                                    // V3设备,如果没有间隔时间则不会自动结束,这里检测返回值结束
                                    byte[] realBuff = null;
                                    // Returns as soon as the cached text contains the end marker,
                                    // without waiting for the idle gap.
                                    if (GetValidData(cache.ToArray(), policy, out realBuff))
                                        return new iResult(this, command, policy, realBuff);
                                }
                            }
                        }
                        if (!isRecvData)
                        {
                            var time = (DateTime.Now - requestTime);
                            if (DateTime.Now - showRequestTime > new TimeSpan(0, 0, 0, 0, 200))
                            {
                                Debug.WriteLine(string.Format("等待响应:{0}ms", time.TotalMilliseconds));
                                showRequestTime = DateTime.Now;
                            }
                            //请求的等待超时
                            if (time.TotalMilliseconds > policy.RequestTimeOut)
                            {
                                break;
                            }
                        }
                        else
                        {
                            //发现是否数据接收在进行
                            var idle = DateTime.Now - responseTime;
                            // Once data has arrived, a pause longer than ReceiveIdleTimeOut ends
                            // the wait and returns whatever is cached, even without an end marker.
                            if (idle.TotalMilliseconds > policy.ReceiveIdleTimeOut)
                            {
                                Debug.WriteLine(string.Format("接受空闲超时:{0}ms", idle.TotalMilliseconds));
                                // 返回当前获取到的结果
                                if (cache.Count > 0)
                                    return new iResult(this, command, policy, cache.ToArray());
                                else
                                    break;
                            }
                        }
                    }
                }
                // Every try ran out of time with nothing cached, so the result carries no data.
                return new iResult(this, command, policy);
            }
        }
        public void ExetuteNonQuery(iCommand command)
        {
            ExetuteNonQuery(command, true);
        }
        /// <summary>
        /// A call with only a command binds to the one-parameter overload above, which passes true,
        /// so this default is reached only when the flag is given.
        /// </summary>
        public void ExetuteNonQuery(iCommand command, bool clearAllBuffer = true)
        {
            // Writes and returns at once without waiting for a reply; clearing first keeps replies
            // to earlier commands out of later reads.
            if (clearAllBuffer) ClearAllBuffer();
            Write(command.Data);
        }
        /// <summary>
        /// 发送消息接受返回值，如果超时规定时间没有获取到数据则会认为没有返回值,根据当前Policy设置
        /// </summary>
        /// <returns></returns>
        public iResult ExecuteScalar()
        {
            return ExecuteScalar(this.Policy);
        }
        /// <summary>
        /// 发送消息接受返回值，如果超时规定时间没有获取到数据则会认为没有返回值,根据当前Policy设置
        /// </summary>
        /// <param name="policy"></param>
        /// <returns></returns>
        public iResult ExecuteScalar(iPolicy policy)
        {
            if (policy == null)
            {
                return new iResult();
            }
            lock (_lock)
            {
                if (!IsOpen)
                {
                    Debug.WriteLine("BLE设备连接断开，正在重新建立连接" + DateTime.Now.ToString("HH:mm:ss.fff"));
                    if (!ReConnect())
                    {
                        return new iResult();
                    }
                }
                var tryCount = policy.TryCount;
                if (tryCount < 1)
                    tryCount = 1;
                var count = 0;
                while (count++ < tryCount)
                {
                    var cache = new List<byte>();
                    //请求时间
                    var requestTime = DateTime.Now;
                    //相应时间
                    var responseTime = DateTime.Now;
                    var isRecvData = false;
                    //等待响应
                    while (true)
                    {
                        Thread.Sleep(10);

                        if (Available > 0)
                        {
                            byte[] buf;
                            var nread = Read(out buf);
                            if (nread > 0)
                            {
                                if (policy.Eof != null && policy.Eof.Length != 0 && cache.Count == 0)
                                {
                                    for (int i = 0; i < buf.Length; i++)
                                    {
                                        if (!policy.Eof.Contains((char)buf[i]))
                                        {
                                            cache.AddRange(buf);
                                            cache.RemoveRange(0, i);
                                            break;
                                        }
                                    }
                                    if (cache.Count == 0)
                                    {

                                        continue;
                                    }
                                }
                                else
                                {
                                    cache.AddRange(buf);
                                }
                                responseTime = DateTime.Now;
                                if (!isRecvData)
                                    isRecvData = true;
                                {
                                    // V3设备,如果没有间隔时间则不会自动结束,这里检测返回值结束
                                    byte[] realBuff = null;
                                    if (GetValidData(cache.ToArray(), policy, out realBuff))
                                        return new iResult(this, policy, realBuff);
                                }
                            }
                        }
                        if (!isRecvData)
                        {
                            if ((DateTime.Now - requestTime).TotalMilliseconds > policy.RequestTimeOut)
                            {
                                break;
                            }
                        }
                        else
                        {
                            var idle = DateTime.Now - responseTime;
                            if (idle.TotalMilliseconds > policy.ReceiveIdleTimeOut)
                            {
                                // 返回当前获取到的结果
                                if (cache.Count > 0)
                                    return new iResult(this, policy, cache.ToArray());
                                else
                                    break;
                            }
                        }
                    }
                }
            }
            // Reached when every try timed out with nothing cached; unlike Execute it returns an
            // explicit empty byte array, after the lock is released.
            return new iResult(this, policy, new byte[0]);
        }
        /// <summary>
        /// Succeeds only when the bytes, decoded with Settings.Encoding, contain the whole Eof
        /// sequence as one substring, so Settings.Encoding must be set. With Eof "\r\n", "OK\r\n"
        /// passes and is returned unchanged, terminator included, while "OK\r" does not. This
        /// differs from the start-of-reply skipping, which matches Eof characters one by one.
        /// </summary>
        private bool GetValidData(byte[] data, iPolicy policy, out byte[] validData)
        {
            validData = null;
            if (data == null || data.Length == 0)
                return false;
            if (policy == null || policy.Eof == null || policy.Eof.Length == 0)
                return false;
            var str = Settings.Encoding.GetString(data);
            var s = new string(policy.Eof);
            if (str.Contains(s))
            {
                validData = data;
                return true;
            }
            return false;
        }
    }
}
