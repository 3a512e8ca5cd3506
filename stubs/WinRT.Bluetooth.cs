// Stand-in for the WinRT Bluetooth LE peripheral API (Windows.Devices.Bluetooth.*) and the
// phone's side of the link. The GATT service listens on 127.0.0.1, port from the environment
// variable TIPPDECK_LINK_PORT, while it advertises. Each TCP connection is one subscribed phone:
// each line it sends is one JSON message, split into 5-byte-header pieces no larger than the
// client's MaxNotificationSize as a phone does, and handed to WriteRequested piece by piece;
// each complete message the program notifies goes back to that connection as one line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError { Success = 0, RadioNotAvailable = 1 }

    public sealed class BluetoothDeviceId
    {
        public BluetoothDeviceId(string id) { Id = id; }
        public string Id { get; private set; }
    }
}

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation { }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEAdvertisementPublisherStatus { Waiting = 1, Started = 2, Stopped = 4, Aborted = 5 }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; set; }
        public IList<Guid> ServiceUuids { get; private set; }
        public BluetoothLEAdvertisement() { ServiceUuids = new List<Guid>(); }
    }

    public sealed class BluetoothLEAdvertisementPublisherStatusChangedEventArgs
    {
        public BluetoothLEAdvertisementPublisherStatus Status { get; internal set; }
    }

    /// <summary>No radio here: the publisher only keeps its status.</summary>
    public sealed class BluetoothLEAdvertisementPublisher
    {
        public BluetoothLEAdvertisementPublisher() { Advertisement = new BluetoothLEAdvertisement(); }
        public BluetoothLEAdvertisement Advertisement { get; private set; }
        public bool UseExtendedAdvertisement { get; set; }
        /// <summary>
        /// Status starts at 0, which WinRT names Created and this enum leaves out. Start and Stop
        /// here jump straight to Started or Stopped, while WinRT's Start first reports Waiting.
        /// </summary>
        public BluetoothLEAdvertisementPublisherStatus Status { get; private set; }
        public event TypedEventHandler<BluetoothLEAdvertisementPublisher, BluetoothLEAdvertisementPublisherStatusChangedEventArgs> StatusChanged;

        public void Start() { Change(BluetoothLEAdvertisementPublisherStatus.Started); }
        public void Stop() { Change(BluetoothLEAdvertisementPublisherStatus.Stopped); }

        void Change(BluetoothLEAdvertisementPublisherStatus status)
        {
            Status = status;
            var handler = StatusChanged;
            if (handler != null) handler(this, new BluetoothLEAdvertisementPublisherStatusChangedEventArgs { Status = status });
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    [Flags]
    public enum GattCharacteristicProperties : uint { WriteWithoutResponse = 4, Write = 8, Notify = 16 }
    public enum GattProtectionLevel { Plain = 0 }
    public enum GattWriteOption { WriteWithResponse = 0, WriteWithoutResponse = 1 }
    public enum GattCommunicationStatus { Success = 0, Unreachable = 1 }
    public enum GattServiceProviderAdvertisementStatus { Stopped = 1, Started = 2 }

    public sealed class GattServiceProviderAdvertisingParameters
    {
        public bool IsConnectable { get; set; }
        public bool IsDiscoverable { get; set; }
    }

    public sealed class GattLocalCharacteristicParameters
    {
        public GattCharacteristicProperties CharacteristicProperties { get; set; }
        public GattProtectionLevel WriteProtectionLevel { get; set; }
        public GattProtectionLevel ReadProtectionLevel { get; set; }
    }

    public sealed class GattSession
    {
        public GattSession(string id) { DeviceId = new BluetoothDeviceId(id); }
        public BluetoothDeviceId DeviceId { get; private set; }
    }

    public sealed class GattClientNotificationResult
    {
        public GattCommunicationStatus Status { get; internal set; }
    }

    public sealed class GattWriteRequest
    {
        public IBuffer Value { get; internal set; }
        public GattWriteOption Option { get; internal set; }
        public uint Offset { get; internal set; }
        /// <summary>
        /// Respond does nothing here. In WinRT it sends the response that a WriteWithResponse
        /// request expects, but requests here always come as WriteWithoutResponse.
        /// </summary>
        public void Respond() { }
    }

    public sealed class GattWriteRequestedEventArgs
    {
        readonly GattWriteRequest request;
        internal GattWriteRequestedEventArgs(GattSession session, GattWriteRequest request) { Session = session; this.request = request; }
        public GattSession Session { get; private set; }
        /// <summary>
        /// The deferral handed out here completes nothing. In WinRT the write event stays pending
        /// until Complete is called on it.
        /// </summary>
        public Deferral GetDeferral() { return new Deferral(null); }
        public IAsyncOperation<GattWriteRequest> GetRequestAsync() { return AsyncOp<GattWriteRequest>.Done(request); }
    }

    /// <summary>One connected phone: a TCP connection on the loopback port.</summary>
    public sealed class GattSubscribedClient
    {
        readonly Dictionary<byte, byte[][]> arriving = new Dictionary<byte, byte[][]>();
        readonly StreamWriter output;

        internal GattSubscribedClient(string id, Stream stream, ushort size)
        {
            Session = new GattSession(id);
            MaxNotificationSize = size;
            output = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        }

        public GattSession Session { get; private set; }
        /// <summary>
        /// This stays at the size fixed at connection, and MaxNotificationSizeChanged is never
        /// raised here. WinRT reports the negotiated size and raises the event when it changes.
        /// </summary>
        public ushort MaxNotificationSize { get; private set; }
        public event TypedEventHandler<GattSubscribedClient, object> MaxNotificationSizeChanged;

        // Joins the pieces of one notified message by their header; the whole goes out as a line.
        internal bool Take(byte[] piece)
        {
            lock (arriving)
            {
                if (piece.Length < 5) return true;
                byte id = piece[0];
                int seq = piece[1] | (piece[2] << 8), count = piece[3] | (piece[4] << 8);
                if (count == 0 || seq >= count) return true;
                byte[][] parts;
                if (!arriving.TryGetValue(id, out parts) || parts.Length != count) { parts = new byte[count][]; arriving[id] = parts; }
                parts[seq] = new byte[piece.Length - 5];
                Buffer.BlockCopy(piece, 5, parts[seq], 0, parts[seq].Length);
                foreach (byte[] part in parts) if (part == null) return true;
                arriving.Remove(id);
                var whole = new MemoryStream();
                foreach (byte[] part in parts) whole.Write(part, 0, part.Length);
                try { output.WriteLine(Encoding.UTF8.GetString(whole.ToArray())); return true; }
                catch { return false; }
            }
        }
    }

    public sealed class GattLocalCharacteristic
    {
        readonly List<GattSubscribedClient> clients = new List<GattSubscribedClient>();

        internal GattLocalCharacteristic(GattLocalCharacteristicParameters parameters) { Properties = parameters.CharacteristicProperties; }
        internal GattCharacteristicProperties Properties { get; private set; }

        public event TypedEventHandler<GattLocalCharacteristic, GattWriteRequestedEventArgs> WriteRequested;
        public event TypedEventHandler<GattLocalCharacteristic, object> SubscribedClientsChanged;

        public IReadOnlyList<GattSubscribedClient> SubscribedClients
        {
            get { lock (clients) return clients.ToArray(); }
        }

        public IAsyncOperation<IReadOnlyList<GattClientNotificationResult>> NotifyValueAsync(IBuffer value)
        {
            var results = new List<GattClientNotificationResult>();
            foreach (GattSubscribedClient client in SubscribedClients) results.Add(Notify(value, client));
            return AsyncOp<IReadOnlyList<GattClientNotificationResult>>.Done(results);
        }

        public IAsyncOperation<GattClientNotificationResult> NotifyValueAsync(IBuffer value, GattSubscribedClient client)
        {
            return AsyncOp<GattClientNotificationResult>.Done(Notify(value, client));
        }

        // One client's answer: Unreachable once its connection is gone.
        static GattClientNotificationResult Notify(IBuffer value, GattSubscribedClient client)
        {
            // Notification runs synchronously and casts the value to ByteBuffer, so any other
            // IBuffer throws InvalidCastException, which WinRT's NotifyValueAsync does not.
            return new GattClientNotificationResult { Status = client.Take(((ByteBuffer)value).Bytes) ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable };
        }

        internal void Subscribe(GattSubscribedClient client, bool on)
        {
            lock (clients) { if (on) clients.Add(client); else clients.Remove(client); }
            var handler = SubscribedClientsChanged;
            if (handler != null) handler(this, null);
        }

        internal void Write(GattSession session, byte[] piece)
        {
            var handler = WriteRequested;
            var request = new GattWriteRequest { Value = new ByteBuffer(piece), Option = GattWriteOption.WriteWithoutResponse, Offset = 0 };
            if (handler != null) handler(this, new GattWriteRequestedEventArgs(session, request));
        }
    }

    public sealed class GattLocalCharacteristicResult
    {
        public BluetoothError Error { get; internal set; }
        public GattLocalCharacteristic Characteristic { get; internal set; }
    }

    public sealed class GattLocalService
    {
        internal readonly List<GattLocalCharacteristic> Characteristics = new List<GattLocalCharacteristic>();

        /// <summary>
        /// The uuid is ignored here. Serve finds characteristics by property flags instead, so the
        /// first Notify and the first Write characteristic created take all traffic, while WinRT
        /// addresses each by its uuid.
        /// </summary>
        public IAsyncOperation<GattLocalCharacteristicResult> CreateCharacteristicAsync(Guid uuid, GattLocalCharacteristicParameters parameters)
        {
            var made = new GattLocalCharacteristic(parameters);
            lock (Characteristics) Characteristics.Add(made);
            return AsyncOp<GattLocalCharacteristicResult>.Done(new GattLocalCharacteristicResult { Error = BluetoothError.Success, Characteristic = made });
        }
    }

    public sealed class GattServiceProviderResult
    {
        public BluetoothError Error { get; internal set; }
        public GattServiceProvider ServiceProvider { get; internal set; }
    }

    public sealed class GattServiceProvider
    {
        // What a phone negotiates on a common Android link (an MTU of 185).
        const ushort PhoneNotificationSize = 182;
        static int nextClient;
        readonly int port;
        TcpListener listener;

        GattServiceProvider(int port) { this.port = port; Service = new GattLocalService(); }

        public GattLocalService Service { get; private set; }
        public GattServiceProviderAdvertisementStatus AdvertisementStatus { get; private set; }

        public static IAsyncOperation<GattServiceProviderResult> CreateAsync(Guid serviceUuid)
        {
            int port;
            if (!int.TryParse(Environment.GetEnvironmentVariable("TIPPDECK_LINK_PORT"), out port) || port <= 0 || port > 65535)
                return AsyncOp<GattServiceProviderResult>.Done(new GattServiceProviderResult { Error = BluetoothError.RadioNotAvailable });
            return AsyncOp<GattServiceProviderResult>.Done(new GattServiceProviderResult { Error = BluetoothError.Success, ServiceProvider = new GattServiceProvider(port) });
        }

        /// <summary>
        /// The parameters are ignored here: every connection to the port is accepted, whatever
        /// IsConnectable and IsDiscoverable say.
        /// </summary>
        public void StartAdvertising(GattServiceProviderAdvertisingParameters parameters)
        {
            if (listener != null) return;
            var opened = new TcpListener(IPAddress.Loopback, port);
            opened.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            opened.Start();
            listener = opened;
            AdvertisementStatus = GattServiceProviderAdvertisementStatus.Started;
            new Thread(delegate() { Accept(opened); }) { IsBackground = true }.Start();
        }

        public void StopAdvertising()
        {
            if (listener == null) return;
            listener.Stop();
            listener = null;
            AdvertisementStatus = GattServiceProviderAdvertisementStatus.Stopped;
        }

        void Accept(TcpListener opened)
        {
            while (true)
            {
                TcpClient phone;
                try { phone = opened.AcceptTcpClient(); }
                catch { return; }
                new Thread(delegate() { Serve(phone); }) { IsBackground = true }.Start();
            }
        }

        GattLocalCharacteristic With(GattCharacteristicProperties wanted)
        {
            lock (Service.Characteristics)
                foreach (GattLocalCharacteristic one in Service.Characteristics) if ((one.Properties & wanted) != 0) return one;
            return null;
        }

        void Serve(TcpClient phone)
        {
            GattLocalCharacteristic notify = With(GattCharacteristicProperties.Notify);
            GattLocalCharacteristic write = With(GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse);
            if (notify == null || write == null) { phone.Close(); return; }
            Stream stream = phone.GetStream();
            var client = new GattSubscribedClient("phone-" + Interlocked.Increment(ref nextClient), stream, PhoneNotificationSize);
            notify.Subscribe(client, true);
            byte messageId = 0;
            try
            {
                var input = new StreamReader(stream, new UTF8Encoding(false));
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    byte[] bytes = Encoding.UTF8.GetBytes(line.Trim());
                    int room = PhoneNotificationSize - 5;
                    int pieces = Math.Max(1, (bytes.Length + room - 1) / room);
                    messageId++;
                    for (int seq = 0; seq < pieces; seq++)
                    {
                        int take = Math.Min(room, bytes.Length - seq * room);
                        byte[] piece = new byte[5 + take];
                        piece[0] = messageId;
                        piece[1] = (byte)(seq & 0xFF); piece[2] = (byte)(seq >> 8);
                        piece[3] = (byte)(pieces & 0xFF); piece[4] = (byte)(pieces >> 8);
                        Buffer.BlockCopy(bytes, seq * room, piece, 5, take);
                        write.Write(client.Session, piece);
                    }
                }
            }
            catch { }
            finally
            {
                notify.Subscribe(client, false);
                phone.Close();
            }
        }
    }
}
