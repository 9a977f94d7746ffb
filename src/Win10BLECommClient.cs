/*
 * Adapts a Windows Bluetooth LE GATT characteristic to the ICommClient request/response interface.
 * SetCurrentCharacteristic supplies one characteristic for both directions, and its notifications
 * arrive in OnValueChanged, which appends them to a shared read buffer and raises DataReceived.
 * Execute sends a command in chunks of MTU bytes and then polls that buffer every 10 ms, gathering
 * bytes until the policy's end marker appears or a timeout ends the attempt, and repeats this up
 * to TryCount times. ExecuteScalar runs the same gathering loop without sending anything, and both
 * serialize on one lock so concurrent calls cannot interleave their reads. SetCommSettings must
 * have been called first, because the end-marker check and the size and timeout properties all
 * read Settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Selbera.Comm.Core;
using Selbera.Comm.Commander;

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;


namespace Selbera.IO.Win10BLE
{
    public class Win10BLECommClient : ICommClient
    {

        private GattDeviceService _communicationService;

        private GattCharacteristic _notifyCharacteristic;
        private GattCharacteristic _writeCharacteristic;
        /// <summary>
        /// Fixed chunk size used by WriteAsync to split outgoing data into separate GATT writes.
        /// </summary>
        public byte MTU => 20;

        private iPolicy policy;

        /// <summary>
        /// 通讯对象句柄
        /// </summary>
        private BluetoothLEDevice _DeviceHandle;


        /// <summary>
        /// 接口实现 获取当前通讯的采集策略
        /// </summary>
        public Comm.Commander.iPolicy Policy
        {
            get
            {
                return policy;
            }
            set
            {
                policy = value;
            }
        }

        /// <summary>
        /// 通讯句柄
        /// </summary>
        public BluetoothLEDevice DeviceHandle
        {
            get { return _DeviceHandle; }
            set { _DeviceHandle = value; }
        }

        public GattCharacteristic Characteristic
        {
            get
            {
                return _notifyCharacteristic;
            }
        }

        /// <summary>
        /// Shared by Execute and ExecuteScalar so that only one of them polls the read buffer at a
        /// time.
        /// </summary>
        object _lock = new object();


        /// <summary>
        /// 缓冲区大小
        /// </summary>
        private BLECommon.DataBuffer<byte> _ReadBuffers = new BLECommon.DataBuffer<byte>(4096);


        /// <summary>
        /// 通讯设置
        /// </summary>
        CommSettings _Settings;


        /// <summary>
        /// Backing delegate for DataReceived, invoked from OnValueChanged with each raw
        /// notification payload.
        /// </summary>
        DataReceivedEventHandler _dataReceivedEventHandler;

        /// <summary>
        /// Stores the device handle only; no characteristic is attached until
        /// SetCurrentCharacteristic is called.
        /// </summary>
        internal Win10BLECommClient(BluetoothLEDevice peripheral)
        {
            DeviceHandle = peripheral;
        }

        public Win10BLECommClient()
        {

        }

        public Comm.Commander.iResult Execute(iCommand command)
        {
            return Execute(command, Policy);
        }
        /// <summary>
        /// BLE命令执行
        /// </summary>
        /// <param name="command"></param>
        /// <param name="policy"></param>
        /// <returns></returns>
        public Comm.Commander.iResult Execute(iCommand command, Comm.Commander.iPolicy policy)
        {
            // A command with no payload returns an empty result without sending or taking the
            // lock.
            if (command.Data == null)
                return new iResult();

            lock (_lock)
            {
                // IsOpen is constantly true, so the Connect branch never runs in this class.
                if (IsOpen == false)
                {
                    if (Connect() == false)
                    {
                        return new iResult();
                    }
                }

                // A TryCount of zero or less still gives one attempt.
                int tryCnt = policy.TryCount;
                if (tryCnt < 1) tryCnt = 1;

                int currentTryC = 0;

                while (currentTryC < tryCnt)
                {
                    currentTryC++;
                    // Each attempt discards leftover received bytes before resending, so a reply
                    // to an earlier attempt cannot be mistaken for this one.
                    ClearAllBuffer();

                    Write(command.Data);

                    List<byte> lstData = new List<byte>();

                    DateTime timestart = DateTime.Now;
                    DateTime idSt = DateTime.Now;
                    bool receStart = false;

                    while (true)
                    {
                        // Polling interval; received data is only examined every 10 ms.
                        System.Threading.Thread.Sleep(10);
                        if (_ReadBuffers.IsEmpty() == false)
                        {
                            byte[] data = null;
                            int cnt = Read(out data);
                            if (cnt > 0)
                            {
                                // eof 校验, 主要处理超时类问题导致的前缀空信息问题
                                if (policy.Eof != null && policy.Eof.Length > 0 && lstData.Count == 0)
                                {
                                    // Skips leading bytes that are end-marker characters, e.g.
                                    // with Eof "\r\n" a first chunk "\r\nOK" has i = 2, so only
                                    // "OK" is kept.
                                    for (int i = 0, length = data.Length; i < length; i++)
                                    {
                                        if (!policy.Eof.Contains((char)data[i]))
                                        {
                                            lstData.AddRange(data);
                                            lstData.RemoveRange(0, i);
                                            break;
                                        }
                                    }
                                    // A chunk made only of end-marker characters is dropped, and
                                    // polling resumes at the next sleep without the timeout checks
                                    // below.
                                    if (lstData.Count == 0)
                                        continue;
                                }
                                else
                                {
                                    lstData.AddRange(data);
                                }

                                // Marks the time of the latest chunk; the idle timeout below is
                                // measured from here.
                                idSt = DateTime.Now;
                                if (!receStart) receStart = true;

                                byte[] vData = null;
                                // Checks the whole accumulation each time, so an end marker split
                                // across two notifications is still found once both have arrived.
                                if (GetValidData(lstData.ToArray(), policy, out vData))
                                    return new iResult(this, command, policy, vData);
                            }
                        }

                        //每次发送后 若超出 请求超时
                        if (receStart == false)  // 未接收到数据
                        {
                            // Before any byte arrives, the attempt ends once RequestTimeOut
                            // milliseconds have passed since sending.
                            if ((DateTime.Now - timestart).TotalMilliseconds > policy.RequestTimeOut)
                            {
                                break;
                            }
                        }
                        else
                        {
                            // After data has started, the attempt instead ends when no new chunk
                            // has come for ReceiveIdleTimeOut milliseconds.
                            TimeSpan spPkt = DateTime.Now - idSt;
                            //数据包空闲超时
                            if (spPkt.TotalMilliseconds > policy.ReceiveIdleTimeOut)
                            {
                                // Data that never showed the end marker is still returned once the
                                // line goes idle.
                                if (lstData.Count > 0)
                                    return new iResult(this, command, policy, lstData.ToArray());

                                break;
                            }
                        }

                    }
                }

            }

            // Reached only when every attempt timed out with nothing gathered; the result carries
            // the command and policy but no data.
            return new iResult(this, command, policy);
        }

        public void ExetuteNonQuery(iCommand command)
        {
            ExetuteNonQuery(command, true);
        }

        /// <summary>
        /// Fire-and-forget send: it neither takes the lock nor waits for a reply.
        /// </summary>
        public void ExetuteNonQuery(iCommand command, bool clearAllBuffer = true)
        {
            if (clearAllBuffer)
                ClearAllBuffer();

            Write(command.Data);
        }

        public iResult ExecuteScalar()
        {
            return ExecuteScalar(Policy);
        }

        /// <summary>
        /// Listens only, without writing, and does not clear the read buffer, so bytes received
        /// before the call are part of the result.
        /// </summary>
        public iResult ExecuteScalar(iPolicy policy)
        {
            if (policy == null)
            {
                return new iResult();
            }
            lock (_lock)
            {
                if (IsOpen == false)
                {
                    if (Connect() == false)
                    {
                        return new iResult();
                    }
                }

                // Same retry rule as Execute, but retries simply listen again since nothing is
                // resent.
                int tryCnt = policy.TryCount;
                if (tryCnt < 1) tryCnt = 1;

                int currentTryC = 0;

                while (currentTryC < tryCnt)
                {
                    currentTryC++;

                    List<byte> lstData = new List<byte>();

                    DateTime timestart = DateTime.Now;
                    DateTime idSt = DateTime.Now;
                    bool receStart = false;

                    while (true)
                    {
                        System.Threading.Thread.Sleep(10);
                        // Uses the buffer's Available count as the test for pending data.
                        if (Available > 0)
                        {
                            byte[] data = null;
                            int cnt = Read(out data);
                            if (cnt > 0)
                            {
                                // eof 校验, 主要处理超时类问题导致的前缀空信息问题
                                if (policy.Eof != null && policy.Eof.Length > 0 && lstData.Count == 0)
                                {
                                    for (int i = 0, length = data.Length; i < length; i++)
                                    {
                                        if (!policy.Eof.Contains((char)data[i]))
                                        {
                                            lstData.AddRange(data);
                                            lstData.RemoveRange(0, i);
                                            break;
                                        }
                                    }
                                    if (lstData.Count == 0)
                                        continue;
                                }
                                else
                                {
                                    lstData.AddRange(data);
                                }

                                idSt = DateTime.Now;
                                if (!receStart) receStart = true;

                                byte[] vData = null;
                                if (GetValidData(lstData.ToArray(), policy, out vData))
                                    return new iResult(this, policy, vData);
                            }
                        }

                        //每次发送后 若超出 请求超时
                        if (receStart == false)  // 未接收到数据
                        {
                            if ((DateTime.Now - timestart).TotalMilliseconds > policy.RequestTimeOut)
                            {
                                break;
                            }
                        }
                        else
                        {
                            TimeSpan spPkt = DateTime.Now - idSt;
                            if (spPkt.TotalMilliseconds > policy.ReceiveIdleTimeOut)
                            {
                                if (lstData.Count > 0)
                                    return new iResult(this, policy, lstData.ToArray());

                                break;
                            }
                        }

                    }
                }

            }

            // Failure here yields an empty byte array, unlike Execute, which passes no data.
            return new iResult(this, policy, new byte[0]);
        }

        /// <summary>
        /// Reports success when the policy's Eof characters, joined into a string, occur anywhere
        /// in the decoded bytes; validData is then the whole input, marker and any trailing bytes
        /// included.
        /// </summary>
        private bool GetValidData(byte[] data, iPolicy policy, out byte[] validData)
        {
            validData = null;
            if (data == null || data.Length == 0) return false;
            // Without an end marker no data is ever judged complete, so Execute and ExecuteScalar
            // can only return through the idle timeout.
            if (policy == null || policy.Eof == null || policy.Eof.Length == 0) return false;

            // Decoding uses Settings.Encoding, which is assigned only by SetCommSettings.
            string copy = Settings.Encoding.GetString(data);
            string eof = new String(policy.Eof);

            if (copy.Contains(eof))
            {
                validData = data;
                return true;
            }

            return false;
        }

        public CommSettings Settings
        {
            get
            {
                return _Settings;
            }
        }

        public void SetCommSettings(CommSettings value)
        {
            _Settings = value;
        }

        /// <summary>
        /// Count of bytes waiting in the receive buffer.
        /// </summary>
        public int Available
        {
            get
            {
                return _ReadBuffers.Available;
            }
        }

        /// <summary>
        /// Reports open regardless of the device's actual link state.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return true;
            }
        }

        public event DataReceivedEventHandler DataReceived
        {
            add
            {
                _dataReceivedEventHandler += value;
            }
            remove
            {
                _dataReceivedEventHandler -= value;
            }
        }


        /// <summary>
        /// This and the next three properties read and write the CommSettings object directly, so
        /// they require SetCommSettings to have been called.
        /// </summary>
        public int ReadBufferSize
        {
            get
            {
                return Settings.ReadBufferSize;
            }
            set
            {
                Settings.ReadBufferSize = value;
            }
        }


        public int ReadTimeout
        {
            get
            {
                return Settings.ReadTimeout;
            }
            set
            {
                Settings.ReadTimeout = value;
            }
        }


        public int WriteBufferSize
        {
            get
            {
                return Settings.WriteBufferSize;
            }
            set
            {
                Settings.WriteBufferSize = value;
            }
        }


        public int WriteTimeout
        {
            get
            {
                return Settings.WriteTimeout;
            }
            set
            {
                Settings.WriteTimeout = value;
            }
        }


        /// <summary>
        /// Makes no connection attempt; it just returns IsOpen.
        /// </summary>
        public bool Connect()
        {
            return IsOpen;
        }

        /// <summary>
        /// Exceptions from disposing the device are swallowed, and the characteristic references
        /// are left as they are.
        /// </summary>
        public void Close()
        {
            try { DeviceHandle.Dispose(); }
            catch { }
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
        /// Writes go straight to the characteristic, so there is no outgoing buffer here to clear.
        /// </summary>
        public void ClearOutBuffer()
        {

        }


        /// <summary>
        /// Takes whatever the buffer hands back and reports its length, or 0 when it yields null.
        /// </summary>
        public int Read(out byte[] data)
        {
            _ReadBuffers.Read(out data);
            return data == null ? 0 : data.Length;
        }

        public int Read(out byte[] data, int count)
        {
            _ReadBuffers.Read(out data, count);
            return data == null ? 0 : data.Length;
        }

        /// <summary>
        /// 数据发送
        /// 采用分段发送
        /// </summary>
        /// <param name="data"></param>
        public void Write(byte[] data)
        {
            // Blocks the caller on WriteAsync through the helper, passing the value 3000.
            BLECommon.AsyncToSyncHelper.AsyncToSync<byte[]>(WriteAsync, data, 3000);
        }

        //https://docs.microsoft.com/en-us/windows/uwp/devices-sensors/gatt-server
        public async Task WriteAsync(byte[] data)
        {
            // Write-with-response makes each chunk wait for the peripheral's acknowledgment before
            // the next is sent.
            var writer = GattWriteOption.WriteWithResponse;
            // Splits into whole chunks plus a remainder, e.g. 45 bytes with MTU 20 gives two
            // 20-byte writes and then one 5-byte write.
            int cnt = data.Length / MTU;
            int yu = data.Length % MTU;
            // One array is reused for every full chunk; each pass overwrites all MTU bytes before
            // wrapping it.
            byte[] s = new byte[MTU];
            for (int i = 0; i < cnt; i++)
            {
                Array.Copy(data, i * MTU, s, 0, MTU);
                var buffer = Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(s);
                var result = await _writeCharacteristic.WriteValueAsync(buffer, writer);
                // The first failed write stops the send, and the remaining chunks are not written.
                if (result != GattCommunicationStatus.Success)
                {
                    return;
                }
            }
            if (yu > 0)
            {
                // The remainder gets its own exactly sized array so that no stale bytes from the
                // previous chunk are sent.
                s = new byte[yu];
                Array.Copy(data, cnt * MTU, s, 0, yu);
                var buffer = Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(s);
                var result = await _writeCharacteristic.WriteValueAsync(buffer, writer);
                if (result != GattCommunicationStatus.Success)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Sends everything from offset to the end; an offset at or past the end sends nothing.
        /// </summary>
        public void Write(byte[] data, int offset)
        {
            if (data.Length > offset)
            {
                byte[] c = new byte[data.Length - offset];
                Array.Copy(data, offset, c, 0, c.Length);
                Write(c);
            }
        }


        public void Write(byte[] data, int offset, int count)
        {
            // Sends nothing when the requested range extends past the array's end.
            if (data.Length >= (offset + count))
            {
                byte[] c = new byte[count];
                Array.Copy(data, offset, c, 0, c.Length);
                Write(c);
            }
        }


        /// <summary>
        /// Any exception from Close is ignored, so disposal never throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Close();
            }
            catch
            {

            }
        }

        #region Win10 平台实现
        /// <summary>
        /// Runs for each notification, copying the value into the read buffer that the execute
        /// loops poll, then raising DataReceived with the same bytes.
        /// </summary>
        private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] data;
            Windows.Security.Cryptography.CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out data);
            _ReadBuffers.Write(data);
            _dataReceivedEventHandler?.Invoke(this, data);
        }

        /// <summary>
        /// 设置当前特征值，通知与写入共用
        /// </summary>
        internal void SetCurrentCharacteristic(GattCharacteristic characteristic)
        {
            // One characteristic serves for both notifications and writes, and WriteAsync needs it
            // set before any send.
            _notifyCharacteristic = characteristic;
            _writeCharacteristic = characteristic;
            // Removing the handler before adding it keeps repeated calls with the same
            // characteristic from subscribing twice and buffering each notification twice.
            _notifyCharacteristic.ValueChanged -= OnValueChanged;
            _notifyCharacteristic.ValueChanged += OnValueChanged;
        }
        #endregion
    }
}
