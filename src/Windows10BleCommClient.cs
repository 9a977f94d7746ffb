/*
 * Connects to a Bluetooth LE peripheral through the Windows GATT API and uses it as a
 * request/response byte channel. Scanning filters the stations collected by the shared
 * Win10BLEDevice, either by an advertised 128-bit service UUID plus a local-name pattern, or by
 * vid/pid fields in manufacturer data. Connect opens the device by address and resolves the
 * service, notify and write characteristics. OnValueChanged then appends each notification to one
 * 4096-byte buffer, and WriteAsync sends outgoing data as 20-byte GATT writes. Execute and
 * ExecuteScalar share one lock, reconnect when needed, poll that buffer every 10 ms and finish on
 * the policy's end-of-frame text, on idle or request timeouts, or after TryCount attempts.
 */
using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using Selbera.Comm.Commander;
using Selbera.Comm.Core;
using Selbera.Comm.Core.Data;
using Selbera.IO.BLECommon;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using Windows.Security.Cryptography;

namespace Selbera.IO.Win10BLE
{
    public partial class Windows10BleCommClient : ICommClient
    {
        #region Private Fields

        /// <summary>
        /// Service resolved by SetCurrentCharacteristicAsync. It is kept and reused while later
        /// calls ask for the same service UUID. Close disposes it and sets it to null, so the next
        /// binding looks it up again.
        /// </summary>
        private GattDeviceService _communicationService;
        /// <summary>
        /// Characteristic whose notifications feed _ReadBuffers through OnValueChanged.
        /// SetCurrentCharacteristicAsync and OpenNotifyAsync compare its UUID to decide whether it
        /// must be fetched again or whether notification can be enabled.
        /// </summary>
        private GattCharacteristic _notifyCharacteristic;
        /// <summary>
        /// Target of every WriteAsync. While it is null, WriteAsync returns without sending
        /// anything, so writes before a successful binding go nowhere.
        /// </summary>
        private GattCharacteristic _writeCharacteristic;
        private Win10BLEDevice _Device;

        /// <summary>
        /// Default policy used by the Execute and ExecuteScalar overloads that take no policy
        /// argument. ExecuteScalar returns an empty result when it is null.
        /// </summary>
        private iPolicy policy;
        #endregion
        #region Public Properties

        /// <summary>
        /// 蓝牙设备
        /// </summary>
        public Win10BLEDevice Device
        {
            get
            {
                // Created on first access and shared afterwards, so discovery state and
                // ScanedSlaveStations carry over between Find, ScanStation and ScanStationByList
                // calls.
                if (_Device == null)
                {
                    _Device = new Win10BLEDevice();
                }
                return _Device;
            }
        }
        //多少字节分片一次
        public byte MTU { get { return 20; } }

        public iPolicy Policy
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
        /// Set by both Connect and ConnectAsync. IsOpen reads its ConnectionStatus, and Close
        /// disposes it and sets it to null.
        /// </summary>
        public BluetoothLEDevice DeviceHandle { get => _DeviceHandle; set => _DeviceHandle = value; }

        /// <summary>
        /// Exposes the bound notify characteristic. It is null until SetCurrentCharacteristic binds
        /// one and again after Close.
        /// </summary>
        public GattCharacteristic Characteristic
        {
            get
            {
                return _notifyCharacteristic;
            }
        }
        #endregion

        #region Public Constructors and Destructors

        /// <summary>
        /// Only stores the settings. No connection is made until Connect runs, either directly or
        /// from the first Execute or ExecuteScalar.
        /// </summary>
        public Windows10BleCommClient(ulong address, 
            string serviceUuid,
            string characteristicUuid)
        {
            SetCommSettings(new BLECommSettings(address, serviceUuid, characteristicUuid));
        }

        public Windows10BleCommClient(CommSettings settings)
        {
            SetCommSettings(settings);
        }

        /// <summary>
        /// Settings stays null until SetCommSettings or ConnectAsync supplies it. Settings-backed
        /// members such as ReadTimeout and GetValidData need it first.
        /// </summary>
        public Windows10BleCommClient()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// 搜索指定设备名称的BLE从机设备
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        [Obsolete]
        public BLEStation Find(string name)
        {
            // Find restarts discovery between attempts. Each FindStation call first sleeps 500 ms,
            // and the loop only ends when some station matches, with no attempt limit or timeout.
            Device.StartDiscovery();
            System.Diagnostics.Debug.WriteLine("Start discory BLE Stations!");
            BLEStation station = FindStation(Device, name);

            while (station == null)
            {
                Device.StopDiscovery();
                Device.StartDiscovery();
                System.Diagnostics.Debug.WriteLine("Find no device!");

                station = FindStation(Device, name);
            }
            System.Diagnostics.Debug.WriteLine("Find device!");
            return station;
        }

        /// <summary>
        /// 搜索指定设备特征pid的BLE从机设备
        /// </summary>
        /// <param name="deviceFeatures">设备特征pid集合</param>
        /// <returns></returns>
        public List<BLEStation> ScanStation(string deviceFeatures, string deviceVid)
        {
            // Wraps the single pid and vid into one-element lists, so matching follows the same
            // rules as ScanStationByList.
            return FindStionList(Device.ScanedSlaveStations, new List<string>() { deviceFeatures }, new List<string>() { deviceVid });
        }

        public List<BLEStation> ScanStationByList(List<string> deviceFeatures, List<string> deviceVid)
        {
            return FindStionList(Device.ScanedSlaveStations, deviceFeatures, deviceVid);
        }

        /// <summary>
        /// A station must advertise a complete local name to pass either filter. With a 128-bit
        /// service UUID list, it is accepted when CUSTOM_SERVICE is among the UUIDs and the name's
        /// three-digit number equals a non-empty deviceFeatures entry. Otherwise, manufacturer data
        /// of at least 11 bytes must carry a vid listed in deviceVid and a pid accepted by
        /// deviceFeatures. The list passed in is what gets filtered; Device is used only to pulse
        /// discovery.
        /// </summary>
        private List<BLEStation> FindStionList(List<BLEStation> scanedSlaveStations, List<string> deviceFeatures, List<string> deviceVid)
        {
            string vid_s, pid;

            // Discovery runs for only 50 ms before the list is read, so stations found in earlier
            // scans make up most of what gets filtered.
            Device.StartDiscovery();
            System.Threading.Thread.Sleep(50);
            Device.StopDiscovery();

            List<BLEStation> stations = new List<BLEStation>();

            // The count is taken once, so entries appended to the list during this pass are not
            // visited.
            int c = scanedSlaveStations.Count;
            for (int i = 0; i < c; i++)
            {
                bool hasCompleteLocalName = scanedSlaveStations[i].Advertisement.ContainsKey((byte)BLEAdvertisementType.CompleteLocalName);
                bool hasCompleteService = scanedSlaveStations[i].Advertisement.ContainsKey((byte)BLEAdvertisementType.CompleteServiceUUIDs128Bit);
                bool hasManufacturerData = scanedSlaveStations[i].Advertisement.ContainsKey((byte)BLEAdvertisementType.ManufacturerSpecificData);
                if (!hasCompleteLocalName)
                    continue;

                // When both the service UUID list and manufacturer data are present, the service
                // UUID branch is taken and manufacturer data is ignored.
                if (!hasCompleteService && !hasManufacturerData)
                    continue;

                if (hasCompleteService)
                {
                    // Each UUID is advertised least-significant byte first. A copy of the list is
                    // reversed, so each UUID reads in order, 32 hex digits apiece, and the stored
                    // advertisement keeps its bytes.
                    byte[] uid = (byte[])scanedSlaveStations[i].Advertisement[(byte)BLEAdvertisementType.CompleteServiceUUIDs128Bit].Clone();
                    Array.Reverse(uid, 0, uid.Length);
                    // Each UUID becomes 32 lowercase hex digits, and uids.Length / 32 gives the
                    // number of UUIDs. For example, 32 advertised bytes give 64 digits, and k
                    // takes 0 and 1. Guid.Parse accepts the 32-digit form without hyphens.
                    string uids = BitConverter.ToString(uid, 0).Replace("-", String.Empty).ToLower();
                    if (!Enumerable.Range(0, uids.Length / 32).Any(k => Guid.Parse(uids.Substring(k * 32, 32)) == BLEUuids.CUSTOM_SERVICE))
                        continue;

                    byte[] name_s = scanedSlaveStations[i].Advertisement[(byte)BLEAdvertisementType.CompleteLocalName];
                    // The name is decoded as ASCII. The regex matches anywhere in it: one of the
                    // listed letters, three digits, then four hex characters. For example,
                    // "Q0421F3C" yields NUMBER "042" and MAC "1F3C".
                    string name = System.Text.Encoding.ASCII.GetString(name_s);
                    string pattern = @"(?<LETTER>[ACQRSabc])(?<NUMBER>\d{3})(?<MAC>(?i)[A-F|0-9]{4})";
                    var p = Regex.Match(name, pattern);
                    if (p.Success)
                    {
                        string letter = p.Groups["LETTER"].Value.ToUpper();
                        string numberStr = p.Groups["NUMBER"].Value;
                        // Only an exact, non-empty match of the three digits is accepted. Empty
                        // entries act as no wildcard here, and deviceVid is not consulted on this
                        // path.
                        if (deviceFeatures.Any(t => numberStr.Equals(t) && !string.IsNullOrEmpty(t)))
                        {
                            stations.Add(scanedSlaveStations[i]);
                        }
                    }

                }
                else
                {
                    // 验证广播数据，若无效跳过当前循环
                    if (scanedSlaveStations[i].Advertisement[(byte)BLEAdvertisementType.ManufacturerSpecificData] == null || scanedSlaveStations[i].Advertisement[(byte)BLEAdvertisementType.ManufacturerSpecificData].Length < 11)
                        continue;

                    // 分析和处理相关数据
                    byte[] vid = new byte[2], pid_b = new byte[2], software = new byte[1], mac = new byte[6];

                    // Manufacturer data starts with a two-byte vid. The length check above
                    // guarantees the 11 bytes that the shorter layout reads.
                    Array.Copy(scanedSlaveStations[i].Advertisement[(byte)BLEAdvertisementType.ManufacturerSpecificData], 0, vid, 0, 2);
                    // A 13-byte payload holds vid (bytes 0–1), a 4-character ASCII pid (2–5) and a
                    // 6-byte MAC (6–11). Any other length of at least 11 holds vid, a 2-byte pid
                    // (2–3), one software byte (4) and the MAC (5–10).
                    if (scanedSlaveStations[i].Advertisement[(byte)BLEAdvertisementType.ManufacturerSpecificData].Length == 13)
                    {
                        pid_b = new byte[4];
                        Array.Copy(scanedSlaveStations[i].Advertisement[(byte)BLEAdvertisementType.ManufacturerSpecificData], 2, pid_b, 0, 4);
                        Array.Copy(scanedSlaveStations[i].Advertisement[(byte)BLEAdvertisementType.ManufacturerSpecificData], 6, mac, 0, 6);
                    }
                    else
                    {
                        Array.Copy(scanedSlaveStations[i].Advertisement[(byte)BLEAdvertisementType.ManufacturerSpecificData], 2, pid_b, 0, 2);
                        Array.Copy(scanedSlaveStations[i].Advertisement[(byte)BLEAdvertisementType.ManufacturerSpecificData], 4, software, 0, 1);
                        Array.Copy(scanedSlaveStations[i].Advertisement[(byte)BLEAdvertisementType.ManufacturerSpecificData], 5, mac, 0, 6);
                    }
                    // The vid is read as a 16-bit value and formatted as four uppercase hex
                    // digits. On little-endian Windows, bytes 0x34 0x12 give "1234", so deviceVid
                    // entries must use uppercase.
                    vid_s = BitConverter.ToUInt16(vid, 0).ToString("X4");
                    // The station is skipped when no deviceVid entry equals vid_s. An empty
                    // deviceVid list makes All return true, so every station on this path is
                    // skipped.
                    if (deviceVid.All(t => vid_s != t))
                    {
                        continue;
                    }
                    if (scanedSlaveStations[i].Advertisement[(byte)BLEAdvertisementType.ManufacturerSpecificData].Length == 13)
                    {
                        // In the 13-byte layout, the pid is the four ASCII characters taken as
                        // they are, for example "B2C4".
                        pid = System.Text.Encoding.ASCII.GetString(pid_b);
                        string Mac = BitConverter.ToString(mac, 0).Replace("-", ":");
                    }
                    else
                    {
                        // In the shorter layout, the pid is a 16-bit value formatted as four hex
                        // digits. For example, bytes 0x01 0x00 give "0001".
                        pid = BitConverter.ToUInt16(pid_b, 0).ToString("X4");
                    }
                    // Pid and Vid are written onto the shared station objects before the pid
                    // filter runs, so stations rejected below still carry them.
                    scanedSlaveStations[i].Pid=pid;
                    scanedSlaveStations[i].Vid=vid_s;
                    // A null or empty deviceFeatures accepts every vid-matched station, and so
                    // does any empty entry. For example, {"0001", ""} lets pid "00FF" through.
                    if (deviceFeatures == null || deviceFeatures.Count < 1 || deviceFeatures.Any(t => t == pid || string.IsNullOrEmpty(t)))
                    {
                        stations.Add(scanedSlaveStations[i]);
                    }

                }
            }
            return stations;
        }

        [Obsolete]
        private BLEStation FindStation(Win10BLEDevice device, string deviceName)
        {
            // Gives discovery 500 ms to add stations before the list is checked.
            System.Threading.Thread.Sleep(500);
            BLEStation station = null;
            int cn = device.ScanedSlaveStations.Count;

            for (int i = 0; i < cn; i++)
            {
                // Stations are checked in list order. The first whose name equals deviceName, or
                // whose name's three-digit NUMBER group equals deviceName, is returned.
                if (device.ScanedSlaveStations[i].Name == deviceName)
                {
                    station = device.ScanedSlaveStations[i];
                    return station;
                }

                if (!string.IsNullOrEmpty(device.ScanedSlaveStations[i].Name))
                {
                    string name = device.ScanedSlaveStations[i].Name;
                    string pattern = @"(?<LETTER>[ACQRSabc])(?<NUMBER>\d{3})(?<MAC>(?i)[A-F|0-9]{4})";
                    var m = Regex.Match(name, pattern);
                    if (m.Success)
                    {
                        string letter = m.Groups["LETTER"].Value.ToUpper();
                        string numberStr = m.Groups["NUMBER"].Value;
                        if (numberStr.Equals(deviceName))
                        {
                            station = device.ScanedSlaveStations[i];
                            return station;
                        }
                    }
                }
            }
            // Null here makes Find restart discovery and try again.
            return station;
        }

        public iResult Execute(iCommand command)
        {
            return Execute(command, this.Policy);
        }
        public iResult Execute(iCommand command, iPolicy policy)
        {
            // A command with no data returns an empty result without connecting or taking the
            // lock.
            if (command.Data == null)
                return new iResult();

            // Execute and ExecuteScalar share _ReadBuffers, so this lock keeps each write and its
            // reply from interleaving with another caller's request.
            lock (_lock)
            {
                if (!IsOpen)
                {
                    System.Diagnostics.Debug.WriteLine("BLE设备连接断开，正在重新建立连接" + DateTime.Now.ToString("HH:mm:ss.fff"));
                    // Reconnects on demand. If Connect fails, an empty result is returned and
                    // nothing is written.
                    if (!Connect())
                    {
                        return new iResult();
                    }
                }
                int n = policy.TryCount;
                // A TryCount of zero or less still makes one attempt.
                if (n < 1) n = 1;

                for (int i = 0; i < n; i++)
                {
                    // Each attempt empties the read buffer before writing, so notifications left
                    // over from earlier traffic are not taken as this reply.
                    ClearAllBuffer();

                    Write(command.Data);

                    List<byte> msg = new List<byte>();
                    DateTime dtStart = DateTime.Now;
                    DateTime dtLastRead = DateTime.Now;
                    bool recved = false;
                    DateTime dtLastLog = DateTime.Now;
                    while (true)
                    {
                        System.Threading.Thread.Sleep(10);
                        if (!this._ReadBuffers.IsEmpty())
                        {
                            byte[] bytes = null;
                            int nread = Read(out bytes);
                            if (nread > 0)
                            {
                                // While nothing has been kept yet, leading bytes that are Eof
                                // characters are dropped. With Eof "\r\n", a chunk "\r\nOK\r\n"
                                // gives j = 2 and msg "OK\r\n". A chunk made only of Eof
                                // characters leaves msg empty, and continue skips the timestamp
                                // and timeout checks for that pass.
                                if (policy.Eof != null
                                    && policy.Eof.Length > 0
                                    && msg.Count == 0)
                                {
                                    for (int j = 0; j < bytes.Length; j++)
                                    {
                                        if (!policy.Eof.Contains((char)bytes[j]))
                                        {
                                            msg.AddRange(bytes);
                                            msg.RemoveRange(0, j);
                                            break;
                                        }
                                    }
                                    if (msg.Count == 0)
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    msg.AddRange(bytes);
                                }
                                dtLastRead = DateTime.Now;
                                if (!recved)
                                    recved = true;
                                byte[] validData = null;
                                // Succeeds as soon as the accumulated bytes, decoded as text,
                                // contain the whole Eof sequence anywhere.
                                if (this.GetValidData(msg.ToArray(), policy, out validData))
                                    return new iResult(this, command, policy, validData);

                            }
                        }

                        // Until the first kept chunk, the attempt ends once RequestTimeOut
                        // milliseconds have passed since the write. Progress is logged at most
                        // every 200 ms.
                        if (!recved)
                        {
                            TimeSpan span = DateTime.Now - dtStart;
                            if (DateTime.Now - dtLastLog > new TimeSpan(0, 0, 0, 0, 200))
                            {
                                System.Diagnostics.Debug.WriteLine(string.Format("等待响应:{0}ms", span.TotalMilliseconds));
                                dtLastLog = DateTime.Now;
                            }
                            if (span.TotalMilliseconds > policy.RequestTimeOut) //如果n秒后一直没收到数据则判断为超时
                            {
                                break;
                            }
                        }
                        else
                        {
                            // After data has arrived, a gap longer than ReceiveIdleTimeOut since
                            // the last chunk returns whatever was gathered, even without an Eof.
                            TimeSpan span = DateTime.Now - dtLastRead;
                            if (span.TotalMilliseconds > policy.ReceiveIdleTimeOut)
                            {
                                System.Diagnostics.Debug.WriteLine(string.Format("接受空闲超时:{0}ms", span.TotalMilliseconds));
                                if (msg.Count > 0)
                                    return new iResult(this, command, policy, msg.ToArray());
                                else
                                    break;
                            }
                        }
                    }
                }
            }
            // Reached after every attempt timed out without a reply, or after the empty-data early
            // return from the loop.
            return new iResult(this, command, policy);
        }

        public void ExetuteNonQuery(iCommand command)
        {
            ExetuteNonQuery(command, true);
        }

        /// <summary>
        /// Sends without the lock, a connection check or reading a reply. Passing false keeps
        /// buffered incoming data, so a later ExecuteScalar can read it.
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
        /// Listens without sending anything. The read buffer is not cleared first, so data already
        /// queued counts as the reply. On timeout it returns a result with an empty array rather
        /// than no data.
        /// </summary>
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
                    System.Diagnostics.Debug.WriteLine("BLE设备连接断开，正在重新建立连接" + DateTime.Now.ToString("HH:mm:ss.fff"));
                    if (!Connect())
                    {
                        return new iResult();
                    }
                }

                int n = policy.TryCount;
                if (n < 1) n = 1;

                for (int i = 0; i < n; i++)
                {
                    List<byte> msg = new List<byte>();
                    DateTime dtStart = DateTime.Now;
                    DateTime dtLastRead = DateTime.Now;
                    bool recved = false;
                    while (true)
                    {
                        System.Threading.Thread.Sleep(10);
                        // Checks Available rather than IsEmpty as Execute does, but the polling,
                        // Eof stripping and timeouts below follow the same rules as in Execute.
                        if (this.Available > 0)
                        {
                            byte[] bytes;
                            int nread = Read(out bytes);
                            if (nread > 0)
                            {
                                if (policy.Eof != null
                                    && policy.Eof.Length > 0
                                    && msg.Count == 0)
                                {
                                    for (int j = 0; j < bytes.Length; j++)
                                    {
                                        if (!policy.Eof.Contains((char)bytes[j]))
                                        {
                                            msg.AddRange(bytes);
                                            msg.RemoveRange(0, j);
                                            break;
                                        }
                                    }
                                    if (msg.Count == 0)
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    msg.AddRange(bytes);
                                }
                                dtLastRead = DateTime.Now;
                                if (!recved)
                                    recved = true;
                                byte[] validData = null;
                                if (this.GetValidData(msg.ToArray(), policy, out validData))
                                    return new iResult(this, policy, validData);
                            }
                        }
                        if (!recved)
                        {
                            if ((DateTime.Now - dtStart).TotalMilliseconds > policy.RequestTimeOut) //如果n秒后一直没收到数据则判断为超时
                            {
                                break;
                            }
                        }
                        else
                        {
                            TimeSpan span = DateTime.Now - dtLastRead;
                            if (span.TotalMilliseconds > policy.ReceiveIdleTimeOut)
                            {
                                if (msg.Count > 0)
                                    return new iResult(this, policy, msg.ToArray());
                                else
                                    break;
                            }
                        }
                    }
                }
                return new iResult(this, policy, new byte[0]);
            }
        }

        /// <summary>
        /// Returns the whole data unchanged, including any bytes after the Eof. For example, Eof
        /// "\r\n" and data "OK\r\nXY" give true with "XY" kept. Without a policy Eof it never
        /// succeeds, so callers then depend on the idle timeout.
        /// </summary>
        private bool GetValidData(byte[] data, iPolicy policy, out byte[] validData)
        {
            validData = null;
            if (data == null || data.Length == 0)
                return false;
            if (policy == null || policy.Eof == null || policy.Eof.Length == 0)
                return false;
            // Decoding uses Settings.Encoding, so Settings must be set and the Eof characters must
            // survive that encoding.
            String str = Settings.Encoding.GetString(data);
            String eof = new string(policy.Eof);
            if (str.Contains(eof))
            {
                validData = data;
                return true;
            }
            else
            {
                return false;
            }               
        }

        #endregion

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

        public int Available
        {
            get
            {
                return this._ReadBuffers.Available;
            }
        }

        public bool IsOpen
        {
            get
            {
                // The client counts as open only with a handle whose status is Connected. When it
                // isn't, Execute and ExecuteScalar reconnect.
                return this.DeviceHandle != null && this.DeviceHandle.ConnectionStatus == BluetoothConnectionStatus.Connected;
            }
        }

        /// <summary>
        /// This and the following buffer and timeout properties read and write Settings directly,
        /// so SetCommSettings or ConnectAsync must have run first.
        /// </summary>
        public int ReadBufferSize
        {
            get
            {
                return this.Settings.ReadBufferSize;
            }

            set
            {
                this.Settings.ReadBufferSize = value;
            }
        }

        public int ReadTimeout
        {
            get
            {
                return this.Settings.ReadTimeout;
            }

            set
            {
                this.Settings.ReadTimeout = value;
            }
        }

        public int WriteBufferSize
        {
            get
            {
                return this.Settings.WriteBufferSize;
            }

            set
            {
                this.Settings.WriteBufferSize = value;
            }
        }

        public int WriteTimeout
        {
            get
            {
                return this.Settings.WriteTimeout;
            }

            set
            {
                this.Settings.WriteTimeout = value;
            }
        }

        #region Fileds
        private BluetoothLEDevice _DeviceHandle;
        private CommSettings _Settings;
        private DataReceivedEventHandler _dataReceivedEventHandler;
        private object _lock = new object();
        /// <summary>
        /// FIFO filled from GATT notification callbacks in OnValueChanged and drained by Read. This
        /// is the only path from incoming notifications to Execute and ExecuteScalar.
        /// </summary>
        private DataBuffer<byte> _ReadBuffers = new DataBuffer<byte>(4096);
        /// <summary>
        /// Formatted into the line that Connect sends after connecting.
        /// </summary>
        private double handCount = 0d;

        #endregion


        /// <summary>
        /// Handlers receive each raw notification payload from OnValueChanged, after it has already
        /// been queued in _ReadBuffers.
        /// </summary>
        public event DataReceivedEventHandler DataReceived
        {
            add { this._dataReceivedEventHandler += value; }
            remove { this._dataReceivedEventHandler -= value; }
        }

        public bool Connect()
        {
            int count = 0;
            // Up to three attempts, each limited to 3000 ms through AsyncToSyncHelper. The loop
            // stops early once the handle reports Connected.
            while ((DeviceHandle == null || DeviceHandle.ConnectionStatus != BluetoothConnectionStatus.Connected) && count < 3)
            {
                // Settings must be a BLECommSettings, since ConnectAsync needs the address and
                // UUID strings. ConnectAsync also assigns DeviceHandle itself.
                DeviceHandle = AsyncToSyncHelper.AsyncToSync(ConnectAsync, Settings as BLECommSettings, 3000);
                count++;
                System.Diagnostics.Debug.WriteLine($"第{count}次创建BLE设备连接");
            }
            if (DeviceHandle == null) return false;

            byte[] bytes = null;

            int waitTime = 0;
            // Waits in 20 ms steps until the handle reports Connected, Read yields data, or more
            // than 2000 ms have passed. Bytes read here are taken out of the buffer and not passed
            // on.
            while (bytes == null)
            {
                if (DeviceHandle.ConnectionStatus == BluetoothConnectionStatus.Connected)
                    break;
                System.Threading.Thread.Sleep(20);
                this.Read(out bytes);
                System.Diagnostics.Debug.WriteLine(string.Format("等待蓝牙握手响应 {0} ms", waitTime));
                waitTime += 20;
                if (waitTime > 2000)
                    break;
            }

            // Sends "@BGLib" followed by handCount and CRLF as ASCII, for example "@BGLib0\r\n"
            // when handCount is 0. It goes through the chunked Write and is followed by a 500 ms
            // pause before the final IsOpen check.
            byte[] data = Encoding.ASCII.GetBytes(string.Format("@BGLib{0}\r\n", handCount));
            System.Diagnostics.Debug.WriteLine(Encoding.Default.GetString(data));
            this.Write(data);
            System.Threading.Thread.Sleep(500);

            return this.IsOpen;
        }

        public async Task<BluetoothLEDevice> ConnectAsync(BLECommSettings settings)
        {
            // A null handle means no device was found at this address. DeviceHandle and Settings
            // are then left unchanged and null is returned.
            BluetoothLEDevice deviceHandle = await BluetoothLEDevice.FromBluetoothAddressAsync(settings.Address);

            if (deviceHandle != null)
            {
                DeviceHandle = deviceHandle;
                SetCommSettings(settings);

                bool serviceParsed = Guid.TryParse(settings.ServiceUuid, out Guid serviceUuid);
                // Non-short-circuit & makes every TryParse run, so each out Guid is assigned.
                // allParsed is true only when the service, notify and write UUID strings all
                // parse.
                bool notifyParsed = Guid.TryParse(settings.CharacteristicUuid, out Guid characteristicUuid) & serviceParsed;
                bool allParsed = Guid.TryParse(settings.WriteCharacteristicUuid, out Guid writeCharacteristicUuid) & notifyParsed;
                if (allParsed)
                {
                    // The handle is returned whatever the binding's outcome, so a connected handle
                    // does not by itself mean notifications or writes are set up.
                    await SetCurrentCharacteristicAsync(this,
                    characteristicUuid, serviceUuid, writeCharacteristicUuid);
                }
            }

            return deviceHandle;
        }

        public void ClearAllBuffer()
        {
            ClearInBuffer();
            // ClearOutBuffer has an empty body, so ClearAllBuffer in effect only empties the read
            // buffer.
            ClearOutBuffer();
        }

        public void ClearInBuffer()
        {
            this._ReadBuffers.Clear();
        }

        public void ClearOutBuffer()
        {
        }

        public int Read(out byte[] data)
        {
            this._ReadBuffers.Read(out data);
            // The return value is the length of what the buffer handed out, and 0 when it returned
            // null.
            return data == null ? 0 : data.Length;
        }

        public int Read(out byte[] data, int count)
        {
            this._ReadBuffers.Read(out data, count);
            return data == null ? 0 : data.Length;
        }

        public void Write(byte[] data)
        {
            // Blocks the caller on WriteAsync with a 3000 ms limit, which covers every chunk of a
            // multi-chunk payload.
            AsyncToSyncHelper.AsyncToSync(WriteAsync, data, 3000);
        }

        /// <summary>
        /// Data goes out in MTU-sized chunks (20 bytes), each written with response. For example,
        /// 45 bytes go as 20, 20 and 5. Sending stops after the first full chunk whose write is not
        /// a success. Nothing is sent while no write characteristic is bound.
        /// </summary>
        public async Task WriteAsync(byte[] data)
        {
            if (_writeCharacteristic == null)
                return;
            GattWriteOption option = GattWriteOption.WriteWithResponse;
            int n = data.Length / MTU;
            int remainder = data.Length % MTU;
            // One 20-byte buffer is reused for all full chunks. Each write is awaited before the
            // next copy overwrites it.
            byte[] temp = new byte[MTU];
            for (int i = 0; i < n; i++)
            {
                Array.Copy(data, i * MTU, temp, 0, MTU);
                IBuffer resultStream = CryptographicBuffer.CreateFromByteArray(temp);
                System.Diagnostics.Debug.WriteLine("发送数据：" + DateTime.Now.ToString("HH:mm:ss.fff") + " " + Encoding.ASCII.GetString(temp));
                GattCommunicationStatus status = await _writeCharacteristic?.WriteValueAsync(resultStream, option);
                if (status != GattCommunicationStatus.Success)
                {
                    return;
                }
                resultStream = null;
            }
            // The shorter final chunk is written with response too, but its status is not checked.
            if (remainder > 0)
            {
                temp = new byte[remainder];
                Array.Copy(data, n * MTU, temp, 0, remainder);
                IBuffer resultStream = CryptographicBuffer.CreateFromByteArray(temp);
                System.Diagnostics.Debug.WriteLine("发送数据：" + DateTime.Now.ToString("HH:mm:ss.fff") + " " + Encoding.ASCII.GetString(temp));
                GattCommunicationStatus status = await  _writeCharacteristic?.WriteValueAsync(resultStream, option);
                resultStream = null;

            }
    
        }

        public void Write(byte[] data, int offset)
        {
            // Sends the tail from offset, or nothing when offset is at or past the end. For
            // example, 10 bytes with offset 4 send 6 bytes.
            if (data.Length <= offset)
                return;
            byte[] data2 = new byte[data.Length - offset];
            Array.Copy(data, offset, data2, 0, data2.Length);
            Write(data2);
        }

        public void Write(byte[] data, int offset, int count)
        {
            // Sends nothing when the range runs past the end. For example, length 10 with offset 8
            // and count 3 needs 11 bytes, so the call is dropped whole.
            if (data.Length < offset + count)
                return;
            byte[] data2 = new byte[count];
            Array.Copy(data, offset, data2, 0, data2.Length);
            Write(data2);
        }

        /// <summary>
        /// 释放服务与设备句柄，下次执行时重新连接
        /// </summary>
        public void Close()
        {
            _communicationService?.Dispose();
            _communicationService = null;
            // The notify characteristic is cleared so the next binding fetches it again.
            // _writeCharacteristic is left as it was.
            _notifyCharacteristic = null;
            DeviceHandle?.Dispose();
            DeviceHandle = null;
        }

        public void Dispose()
        {
            try
            {
                // Any exception from Close is swallowed, so Dispose never throws from it.
                Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs on the GATT notification callback. The payload is queued before handlers are
        /// raised, so pollers and event handlers see the same bytes. The rest of the method only
        /// builds an ASCII debug log line.
        /// </summary>
        private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out byte[] data);
            _ReadBuffers.Write(data);
            _dataReceivedEventHandler?.Invoke(this, data);
            ASCIIEncoding encoding = new ASCIIEncoding();
            char[] chars = encoding.GetChars(data);

            StringBuilder str = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                str.Append(chars[i]);
            }
            System.Diagnostics.Debug.WriteLine(string.Format("接收数据: {0}:{1}", DateTime.Now.ToString("HH:mm:ss.fff"), str));
        }

        /// <summary>
        /// Blocks the caller for up to 3000 ms on the uncached service lookup.
        /// </summary>
        internal GattDeviceService GetServiceForUuid(Guid serviceUuid)
        {
            return AsyncToSyncHelper.AsyncToSync(GetServiceForUuidAsync, serviceUuid, 3000);
        }

        internal async Task<GattDeviceService> GetServiceForUuidAsync(Guid serviceUuid)
        {
            // First throws InvalidOperationException when no service has the UUID. Null comes back
            // only when there is no DeviceHandle.
            return DeviceHandle != null
                ? (await DeviceHandle.GetGattServicesAsync(BluetoothCacheMode.Uncached)).Services
                .First(i => i.Uuid == serviceUuid)
                : null;
        }

        public IList<BLEGattService> GetServices()
        {
            return AsyncToSyncHelper.AsyncToSync(GetServicesAsync, this, 3000);
        }

        /// <summary>
        /// Only a Windows10BleCommClient yields services, and any other ICommClient gives an empty
        /// list. The query uses the default cache mode, and only each service's UUID is copied.
        /// </summary>
        public async Task<IList<BLEGattService>> GetServicesAsync(ICommClient comm)
        {
            List<BLEGattService> service = new List<BLEGattService>();
            if (comm is Windows10BleCommClient client)
            {
                GattDeviceServicesResult result = await client.DeviceHandle.GetGattServicesAsync();
                if (result != null)
                {
                    foreach (var item in result.Services)
                    {
                        service.Add(new BLEGattService { Uuid = item.Uuid });
                    }
                }
            }
            return service;
        }

        public IList<BLEGattCharacteristic> GetCharacteristics(BLEGattService service)
        {
            return AsyncToSyncHelper.AsyncToSync(GetCharacteristicsAsync, service, 3000);
        }

        /// <summary>
        /// Lists the characteristic UUIDs of the given service, looked up again by UUID with an
        /// uncached query. A missing service makes First throw inside GetServiceForUuidAsync.
        /// </summary>
        public async Task<IList<BLEGattCharacteristic>> GetCharacteristicsAsync(BLEGattService service)
        {
            List<BLEGattCharacteristic> characteristics = new List<BLEGattCharacteristic>();

            GattDeviceService serviceHandle = await GetServiceForUuidAsync(service.Uuid);
            if (serviceHandle != null)
            {
                GattCharacteristicsResult result = await serviceHandle.GetCharacteristicsAsync();
                if (result != null)
                {
                    foreach (var item in result.Characteristics)
                    {
                        characteristics.Add(new BLEGattCharacteristic { Uuid = item.Uuid });
                    }
                }
            }
            return characteristics;
        }

        internal GattCharacteristic GetCharacteristicsForUuid(GattDeviceService service, Guid characteristicUuid)
        {
            return AsyncToSyncHelper.AsyncToSync(GetCharacteristicsForUuidAsync, service, characteristicUuid, 3000);
        }

        internal async Task<GattCharacteristic> GetCharacteristicsForUuidAsync(GattDeviceService service, Guid characteristicUuid)
        {
            // Uncached lookup. First throws InvalidOperationException when the service has no
            // characteristic with this UUID.
            return (await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached)).Characteristics.First(i => i.Uuid == characteristicUuid);
        }

        public bool SetCurrentCharacteristic(ICommClient comm, Guid characteristicUuid, Guid serviceUuid, Guid writeCharacteristicUuid)
        {
            return AsyncToSyncHelper.AsyncToSync(SetCurrentCharacteristicAsync, comm, characteristicUuid, serviceUuid, writeCharacteristicUuid, 3000);
        }

        /// <summary>
        /// Steps run in order: the service (reused when its UUID matches), then the write
        /// characteristic, then the notify characteristic (reused when its UUID matches), then
        /// binding and enabling notifications. The 500 ms pauses use Thread.Sleep, so they block
        /// the thread running this method.
        /// </summary>
        public async Task<bool> SetCurrentCharacteristicAsync(ICommClient comm, Guid characteristicUuid, Guid serviceUuid, Guid writeCharacteristicUuid)
        {

            bool succ = false;

            if (this._communicationService == null || !this._communicationService.Uuid.Equals(serviceUuid))
            {
                this._communicationService = await this.GetServiceForUuidAsync(serviceUuid);
                if (this._communicationService == null)
                {
                     return false;
                }

                System.Threading.Thread.Sleep(500);
            }


            GattCharacteristic writeCharacteristic = await this.GetCharacteristicsForUuidAsync(this._communicationService,
              writeCharacteristicUuid);



            if (writeCharacteristic == null)
            {
                return false;
            }

            System.Threading.Thread.Sleep(500);

            // If characteristic has not been set yet or different than the value
            //that is currently set, try to set it
            if (this.Characteristic == null || !this.Characteristic.Uuid.Equals(characteristicUuid))
            {
                GattCharacteristic characteristic = await this.GetCharacteristicsForUuidAsync(this._communicationService,
                    characteristicUuid);
                if (characteristic == null)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(500);
                succ = await BindNotifyAndWriteCharacteristic(characteristic, writeCharacteristic);
            }
            else
            {
                succ = await BindNotifyAndWriteCharacteristic(this.Characteristic, writeCharacteristic);
            }

            return succ;
        }

        /// <summary>
        /// 设置当前通知与写入特征值
        /// </summary>
        internal void SetCurrentCharacteristic(GattCharacteristic characteristic, GattCharacteristic writeCharacteristic)
        {
            // The handler is removed before it is added, so rebinding the same characteristic
            // leaves exactly one OnValueChanged subscription.
            _notifyCharacteristic = characteristic;
            _writeCharacteristic = writeCharacteristic;
            _notifyCharacteristic.ValueChanged -= OnValueChanged;
            _notifyCharacteristic.ValueChanged += OnValueChanged;
        }

        private async Task<bool> BindNotifyAndWriteCharacteristic(GattCharacteristic characteristic, GattCharacteristic writeCharacteristic)
        {
            this.SetCurrentCharacteristic(characteristic, writeCharacteristic);
            // SetCurrentCharacteristic must run first. It makes Characteristic equal the argument,
            // so the UUID check in OpenNotifyAsync passes and notifications are switched on.
            return await this.OpenNotifyAsync(characteristic);
        }

        internal bool OpenNotify(GattCharacteristic characteristic)
        {
            return AsyncToSyncHelper.AsyncToSync(OpenNotifyAsync, characteristic, 3000);
        }

        internal async Task<bool> OpenNotifyAsync(GattCharacteristic characteristic)
        {
            // Returns false without touching the device when the characteristic is not the bound
            // notify characteristic.
            if (this.Characteristic.Uuid != characteristic.Uuid)
                return false;

            GattCommunicationStatus status =
                    await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);

            // Success means the peripheral accepted the Notify value in the client configuration
            // descriptor, so ValueChanged events can start arriving.
            return (status == GattCommunicationStatus.Success);
        }

        public bool OpenNotify(Guid characteristicUuid)
        {
            return AsyncToSyncHelper.AsyncToSync(OpenNotifyAsync, characteristicUuid, 3000);
        }

        public async Task<bool> OpenNotifyAsync(Guid characteristicUuid)
        {
            // With nothing bound, the null-conditional gives null, which never equals a Guid, so
            // false is returned.
            if (this.Characteristic?.Uuid != characteristicUuid)
                return false;

            GattCharacteristic characteristic = this.Characteristic;
            GattCommunicationStatus status =
                    await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);

            return (status == GattCommunicationStatus.Success);
        }

    }
}
