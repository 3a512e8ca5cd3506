/*
 * Runs a Windows tray application that publishes a Bluetooth LE GATT service so a phone can
 * connect, pair with a six-digit code and then send commands. Phones write to one characteristic.
 * Those writes are reassembled from framed pieces by Push, parsed as JSON by Handle and dispatched
 * on their "t" field, and only "hello" and "pair" are accepted from devices not yet in
 * pairedDevices. Replies go out through the notify characteristic: Reply splits each JSON string
 * into pieces no larger than the smallest negotiated notification size and queues them, and Pump
 * sends them one at a time. A background thread, started at most once, streams status feeds while
 * a client is subscribed and sharing is on. Program pushes carry an epoch counter, so a newer push
 * cancels older icon sends. The tray menu is rebuilt on the hidden form's thread whenever the
 * state it shows changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using System.Web.Script.Serialization;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// Owns the tray icon, the Bluetooth service, the pairing state and the outgoing queue; all of it
/// lives for the whole run of the message loop.
/// </summary>
internal sealed class TrayApp : ApplicationContext
{
    /// <summary>
    /// Identifiers of the GATT service, the characteristic phones write to, and the characteristic
    /// replies are notified on; the phone side must use the same three values.
    /// </summary>
    private static readonly Guid ServiceId = new Guid("6F8C2E10-1B4A-4D77-9A31-5C0E7B2D44A1");
    private static readonly Guid WriteId = new Guid("6F8C2E10-1B4A-4D77-9A31-5C0E7B2D44A2");
    private static readonly Guid NotifyId = new Guid("6F8C2E10-1B4A-4D77-9A31-5C0E7B2D44A3");

    private readonly NotifyIcon icon;
    /// <summary>
    /// Never shown; callbacks from Bluetooth, power events and worker threads call BeginInvoke on
    /// it to reach the UI thread.
    /// </summary>
    private readonly Form pump = new Form();   // Handle gibt dem Thread eine Pumpe
    /// <summary>
    /// The login name, or the machine name when the login is blank, cut to 20 characters; it is
    /// advertised and sent in "ready" and "paired" replies.
    /// </summary>
    private readonly string shownName;

    private readonly PairStore store = new PairStore();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// Lock for store, pairedDevices, code and strikes, which are touched both from write callbacks
    /// and from menu clicks.
    /// </summary>
    private readonly object gate = new object();

    private readonly ProgramBook programs = new ProgramBook("TippdeckBluetooth");
    private AssignWindow assignWindow;

    /// <summary>
    /// The six-digit pairing code; it is replaced after 8 wrong entries, from the menu, or when
    /// pairings are forgotten.
    /// </summary>
    private string code = NewCode();
    private string phoneName = "";
    /// <summary>
    /// Id of the phone last seen in a hello, pair or buttons message; program data is looked up
    /// under it.
    /// </summary>
    private string phoneID = "";

    private GattServiceProvider provider;
    /// <summary>
    /// Smallest maximum notification size among subscribers, kept between 20 and 517; until a
    /// client reports, 20 is assumed.
    /// </summary>
    private int valueLimit = 20;

    /// <summary>
    /// Device ids that already have a size-change handler, so each device gets exactly one; entries
    /// are never removed.
    /// </summary>
    private readonly HashSet<string> sizedClients = new HashSet<string>();
    /// <summary>
    /// Device ids that presented a known token or the right code; only these may send commands, and
    /// the set is emptied when no client is subscribed.
    /// </summary>
    private readonly HashSet<string> pairedDevices = new HashSet<string>();
    private volatile int clients;
    /// <summary>
    /// 1 while a paired phone is connected; the feed thread and PushWidgets send nothing while it
    /// is 0.
    /// </summary>
    private volatile int shareStats;
    private int gaugeStarted;

    /// <summary>
    /// Framed pieces waiting to be notified, each paired with a target device id, or null to reach
    /// every subscriber.
    /// </summary>
    private readonly Queue<KeyValuePair<byte[], string>> outbound = new Queue<KeyValuePair<byte[], string>>();
    /// <summary>
    /// A byte, so after 255 it wraps to 0 and message ids repeat every 256 messages.
    /// </summary>
    private byte nextId = 1;
    private string problem = "";

    private BluetoothLEAdvertisementPublisher publisher;
    private Timer radioTimer;
    /// <summary>
    /// Starts true and is only ever set to false, once setting the flag throws or the publisher
    /// aborts; later rebuilds then stay on legacy advertising.
    /// </summary>
    private bool extendedAdvertisement = true;
    private GattLocalCharacteristic notify;
    /// <summary>
    /// Raised for every new program push; queued icon sends that carry an older value are dropped.
    /// </summary>
    private int programEpoch;
    /// <summary>
    /// Set to 1 when a notification fails; Pump and SendIcons stop until a subscription change or a
    /// hello resets it to 0.
    /// </summary>
    private int sendBroken;
    /// <summary>
    /// Set by hello, so that only the first "buttons" message afterwards triggers a full program
    /// push.
    /// </summary>
    private bool freshPhone;
    /// <summary>
    /// Wrong pairing codes entered since the last success or the last new code.
    /// </summary>
    private int strikes;

    /// <summary>
    /// Builds the tray icon and menu, starts the 10-second radio timer and the Bluetooth setup, and
    /// hooks resume from standby.
    /// </summary>
    public TrayApp()
    {
        string login = Environment.UserName;
        string raw = string.IsNullOrWhiteSpace(login) ? Environment.MachineName : login;
        // A 25-character login keeps its first 20 characters; shorter names stay as they are.
        shownName = raw.Length > 20 ? raw.Substring(0, 20) : raw;

        Icon logo = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        icon = new NotifyIcon
        {
            Icon = logo ?? SystemIcons.Application,
            Visible = true,
            Text = "Tippdeck"
        };
        // Reading Handle creates the hidden window; if it is zero the constructor stops here, so
        // no menu, timer or Bluetooth is started.
        if (pump.Handle == IntPtr.Zero)
        {
            return;   // ohne Handle gäbe es keine Pumpe
        }
        pump.ShowInTaskbar = false;

        icon.ContextMenuStrip = BuildMenu();
        // Changed may be raised on any thread, so the assign window is reloaded on the form's
        // thread.
        programs.Changed += delegate
        {
            if (pump.InvokeRequired) { pump.BeginInvoke((Action)RefreshAssign); }
            else { RefreshAssign(); }
        };
        icon.BalloonTipTitle = "Tippdeck";
        icon.BalloonTipText = Tongue.F("Bereit. Koppelcode %@. Das Symbol sitzt neben der Uhr.", code);
        icon.ShowBalloonTip(10000);

        // A Windows Forms timer, so KeepRadio runs on the UI thread every 10 seconds to restart
        // advertising that has stopped.
        radioTimer = new Timer();
        radioTimer.Interval = 10000;
        radioTimer.Tick += delegate { KeepRadio(); };
        radioTimer.Start();

        // Async void: it returns at its first await, and the rest of the setup finishes later on
        // the UI context.
        StartBluetooth();

        // Nach dem Aufwachen aus dem Standby den Bluetooth-Dienst neu aufbauen, sonst sendet er ins Leere.
        Microsoft.Win32.SystemEvents.PowerModeChanged += delegate(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                // PowerModeChanged is raised off the UI thread, so the rebuild is marshalled to
                // the form.
                pump.BeginInvoke((Action)RestartBluetooth);
            }
        };
    }

    /// <summary>
    /// Stops both advertisers, ignoring errors, and drops the references so KeepRadio does nothing
    /// until StartBluetooth has set provider again; the feed thread is not started a second time.
    /// </summary>
    private void RestartBluetooth()
    {
        try
        {
            if (provider != null)
            {
                provider.StopAdvertising();
            }
        }
        catch { }
        try
        {
            if (publisher != null)
            {
                publisher.Stop();
            }
        }
        catch { }
        publisher = null;
        provider = null;
        notify = null;
        StartBluetooth();
    }

    /// <summary>
    /// While a client is subscribed it stops the extra publisher; otherwise it makes sure the
    /// service provider advertises and a publisher sends the local name and service id. Every step
    /// swallows its errors so the next call can retry.
    /// </summary>
    private void KeepRadio()
    {
        if (provider == null)
        {
            return;
        }
        if (clients > 0)
        {
            // Hat ein Telefon verbunden, verstummt die Anzeige, sonst läuft der Anzeigekanal neben der Verbindung.
            try
            {
                if (publisher != null && publisher.Status == BluetoothLEAdvertisementPublisherStatus.Started)
                {
                    publisher.Stop();
                }
            }
            catch { }
            return;
        }
        try
        {
            if (provider.AdvertisementStatus != GattServiceProviderAdvertisementStatus.Started)
            {
                provider.StartAdvertising(new GattServiceProviderAdvertisingParameters
                {
                    IsConnectable = true,
                    IsDiscoverable = true
                });
            }
        }
        catch { }
        try
        {
            // A publisher that is neither running nor waiting to start, for example after a stop
            // or an abort, is thrown away and built again below.
            if (publisher != null && publisher.Status != BluetoothLEAdvertisementPublisherStatus.Started
                && publisher.Status != BluetoothLEAdvertisementPublisherStatus.Waiting)
            {
                try { publisher.Stop(); } catch { }
                publisher = null;
            }
            if (publisher == null)
            {
                publisher = new BluetoothLEAdvertisementPublisher();
                if (extendedAdvertisement)
                {
                    try
                    {
                        // Throws where extended advertising is not supported; the flag then
                        // switches to legacy advertising for this and every later publisher.
                        publisher.UseExtendedAdvertisement = true;
                    }
                    catch
                    {
                        extendedAdvertisement = false;
                    }
                }
                string announced = shownName;
                // Legacy advertising has a small payload, so a 20-character name is cut to its
                // first 8 characters there.
                if (!extendedAdvertisement && announced.Length > 8)
                {
                    announced = announced.Substring(0, 8);
                }
                publisher.Advertisement.LocalName = announced;
                publisher.Advertisement.ServiceUuids.Add(ServiceId);

                publisher.StatusChanged += delegate(BluetoothLEAdvertisementPublisher sender, BluetoothLEAdvertisementPublisherStatusChangedEventArgs args)
                {
                    // Raised on a Bluetooth thread; only an abort while extended advertising is
                    // still on leads to the fallback.
                    if (args.Status != BluetoothLEAdvertisementPublisherStatus.Aborted || !extendedAdvertisement)
                    {
                        return;
                    }
                    // Die erweiterte Fassung wird zurückgewiesen, die klassische bleibt.
                    extendedAdvertisement = false;
                    try
                    {
                        // Clears the publisher on the UI thread and calls KeepRadio, which
                        // rebuilds it with legacy advertising.
                        pump.BeginInvoke((Action)delegate
                        {
                            publisher = null;
                            KeepRadio();
                        });
                    }
                    catch { }
                };
            }
            if (publisher.Status != BluetoothLEAdvertisementPublisherStatus.Started)
            {
                publisher.Start();
            }
        }
        catch { }
    }

    /// <summary>
    /// Creates the service, a write characteristic that accepts writes with and without response,
    /// and a notify characteristic. Any failure sets problem and refreshes the menu. provider is
    /// assigned only after both characteristics exist, so KeepRadio and RestartBluetooth never see
    /// a half-built service.
    /// </summary>
    private async void StartBluetooth()
    {
        try
        {
            var created = await GattServiceProvider.CreateAsync(ServiceId);
            if (created.Error != BluetoothError.Success || created.ServiceProvider == null)
            {
                problem = "Bluetooth lässt sich nicht öffnen.";
                RefreshMenu();
                return;
            }
            var parameters = new GattLocalCharacteristicParameters
            {
                CharacteristicProperties = GattCharacteristicProperties.WriteWithoutResponse | GattCharacteristicProperties.Write,
                WriteProtectionLevel = GattProtectionLevel.Plain
            };
            var writeResult = await created.ServiceProvider.Service.CreateCharacteristicAsync(WriteId, parameters);
            if (writeResult.Error != BluetoothError.Success || writeResult.Characteristic == null)
            {
                problem = "Bluetooth lässt sich nicht öffnen.";
                RefreshMenu();
                return;
            }
            writeResult.Characteristic.WriteRequested += OnWrite;

            var notifyParameters = new GattLocalCharacteristicParameters
            {
                CharacteristicProperties = GattCharacteristicProperties.Notify,
                ReadProtectionLevel = GattProtectionLevel.Plain
            };
            var notifyResult = await created.ServiceProvider.Service.CreateCharacteristicAsync(NotifyId, notifyParameters);
            if (notifyResult.Error != BluetoothError.Success || notifyResult.Characteristic == null)
            {
                problem = "Bluetooth lässt sich nicht öffnen.";
                RefreshMenu();
                return;
            }
            notify = notifyResult.Characteristic;
            provider = created.ServiceProvider;
            // Runs on every subscribe or unsubscribe: it recounts clients, resets the send failure
            // and recomputes the size limit.
            notify.SubscribedClientsChanged += delegate(GattLocalCharacteristic sender, object args)
            {
                var list = sender.SubscribedClients;
                clients = list == null ? 0 : list.Count;
                if (clients == 0)
                {
                    // Ohne Ziel gibt keiner die Außenseite frei, sonst läuft die Rechenarbeit leer weiter.
                    shareStats = 0;
                    // Clearing pairedDevices means a phone that reconnects must send hello with
                    // its token again before any command is accepted.
                    lock (gate)
                    {
                        pairedDevices.Clear();
                    }
                }
                Interlocked.Exchange(ref sendBroken, 0);
                ApplyLimit(list);
                try { pump.BeginInvoke((Action)KeepRadio); } catch { }
                RefreshMenu();
            };
            KeepRadio();
            // Only the first successful setup starts the feed thread; after a restart the same
            // thread keeps reading the current state.
            if (Interlocked.Exchange(ref gaugeStarted, 1) == 0)
            {
                var tick = new Thread(delegate()
                {
                    int i = 0;
                    while (true)
                    {
                        // The counter also advances while idle, so the two-second block below
                        // keeps a fixed rhythm from thread start: ticks 8, 16, 24 and so on.
                        Thread.Sleep(250);
                        i++;
                        if (clients == 0 || shareStats == 0)
                        {
                            continue;
                        }
                        try
                        {
                            string line = BoardFeed.BarsJson();
                            if (!string.IsNullOrEmpty(line)) { Reply(line); }
                        }
                        catch { }
                        // Every 8th tick of 250 ms, that is every 2 seconds, the slower feeds
                        // follow: machine data, now playing, and the board data for the placed
                        // widgets.
                        if (i % 8 == 0)
                        {
                            try { Reply(Machine.Json()); } catch { }
                            try
                            {
                                string playing = NowPlaying.Json();
                                if (!string.IsNullOrEmpty(playing)) { Reply(playing); }
                            }
                            catch { }
                            try
                            {
                                List<string> placedIds = new List<string>();
                                foreach (WidgetPlace place in WidgetBook.Shared.Copy())
                                {
                                    placedIds.Add(place.Id);
                                }
                                BoardFeed.Note(placedIds);
                                Reply(BoardFeed.Json());
                            }
                            catch { }
                        }
                    }
                });
                tick.IsBackground = true;
                tick.Start();
            }
            problem = "";
            RefreshMenu();
        }
        catch (Exception)
        {
            problem = "Bluetooth lässt sich nicht öffnen.";
            RefreshMenu();
        }
    }

    // Windows meldet die größte Nachricht je Teilnehmer; es gilt die kleinste.
    private void ApplyLimit(IReadOnlyList<GattSubscribedClient> list)
    {
        if (list == null || list.Count == 0)
        {
            return;
        }
        int smallest = Int32.MaxValue;
        foreach (GattSubscribedClient client in list)
        {
            try
            {
                string key = client.Session.DeviceId.Id;
                bool known;
                lock (sizedClients)
                {
                    known = !sizedClients.Add(key);
                }
                if (!known)
                {
                    client.MaxNotificationSizeChanged += delegate(GattSubscribedClient a, object b)
                    {
                        try { ApplyLimit(notify == null ? null : notify.SubscribedClients); } catch { }
                    };
                }
            }
            catch { }
            int size = 20;
            try { size = client.MaxNotificationSize; } catch { }
            if (size < 20) { size = 20; }
            if (size > 517) { size = 517; }
            if (size < smallest) { smallest = size; }
        }
        if (smallest != Int32.MaxValue)
        {
            valueLimit = smallest;
        }
    }

    // Eine neue Aufstellung verwirft den alten Vorrat, die Leitung bleibt frei für sie.
    private void SchedulePrograms()
    {
        int epoch = Interlocked.Increment(ref programEpoch);

        // Bis 40 Byte eingehandelt sind, wartet die Sendung.
        ThreadPool.QueueUserWorkItem(delegate
        {
            Thread.Sleep(120);
            if (epoch != Volatile.Read(ref programEpoch))
            {
                return;
            }
            for (int wait = 0; wait < 8 && valueLimit < 40; wait++)
            {
                try { ApplyLimit(notify == null ? null : notify.SubscribedClients); } catch { }
                if (valueLimit >= 40)
                {
                    break;
                }
                Thread.Sleep(40);
            }
            programs.RevokeLastIcon(phoneID);
            Reply(programs.OrderMessage(phoneID), true, epoch);
            Reply(WidgetBook.Shared.Json());
            SendIcons(epoch);
        });
    }

    // Immer nur ein Symbol in der Warteschlange: erst wenn sie leer ist, geht das nächste raus.
    private void SendIcons(int epoch)
    {
        while (epoch == Volatile.Read(ref programEpoch))
        {
            if (clients == 0 || Volatile.Read(ref sendBroken) != 0)
            {
                return;
            }
            bool busy;
            lock (outbound)
            {
                busy = outbound.Count > 0;
            }
            if (busy)
            {
                Thread.Sleep(40);
                continue;
            }
            string message = programs.NextIconMessage(phoneID);
            if (string.IsNullOrEmpty(message) || epoch != Volatile.Read(ref programEpoch))
            {
                return;
            }
            // Sent with this epoch and without clearing the queue, so a newer push drops it inside
            // Reply.
            Reply(message, false, epoch);
        }
    }

    /// <summary>
    /// Reuses the open widget window and creates a new one only after the old one was disposed.
    /// </summary>
    private void ShowWidgets()
    {
        if (widgetWindow == null || widgetWindow.IsDisposed)
        {
            widgetWindow = new WidgetWindow(PushWidgets);
        }
        widgetWindow.Show();
        widgetWindow.BringToFront();
    }

    private WidgetWindow widgetWindow;

    /// <summary>
    /// Passed to the widget window as its callback; it sends widget data only while a client is
    /// subscribed and sharing is on.
    /// </summary>
    private void PushWidgets()
    {
        if (clients == 0 || shareStats == 0)
        {
            return;
        }
        try
        {
            Reply(WidgetBook.Shared.Json());
        }
        catch { }
    }

    /// <summary>
    /// Passes SchedulePrograms as the callback the window calls to push a new assignment to the
    /// phone.
    /// </summary>
    private void ShowAssign()
    {
        if (assignWindow == null || assignWindow.IsDisposed)
        {
            assignWindow = new AssignWindow(programs, SchedulePrograms);
        }
        assignWindow.Reload();
        assignWindow.Show();
        assignWindow.BringToFront();
    }

    private void RefreshAssign()
    {
        if (assignWindow != null && !assignWindow.IsDisposed)
        {
            assignWindow.Reload();
        }
    }

    /// <summary>
    /// Ignores messages without a phone field; otherwise it records the id with ProgramBook and
    /// takes the display name back from ProgramBook.ActiveName.
    /// </summary>
    private void NotePhone(Dictionary<string, object> message)
    {
        string id = Field(message, "phone");
        string name = Field(message, "name");
        if (id.Length == 0)
        {
            return;
        }
        phoneID = id;
        programs.Seen(id, name);
        phoneName = programs.ActiveName;
        RefreshMenu();
    }

    /// <summary>
    /// The deferral keeps the write open until the value is read and, for writes with response,
    /// answered. Writes at a nonzero offset are not reassembled. A completed message is handled
    /// after the deferral ends and outside the lock, on a pool thread because of
    /// ConfigureAwait(false).
    /// </summary>
    private async void OnWrite(GattLocalCharacteristic sender, GattWriteRequestedEventArgs args)
    {
        var deferral = args.GetDeferral();
        byte[] payload = null;
        string device = "";
        try
        {
            // Left empty if the session cannot be read; the device id decides pairing and the
            // target of a pair reply.
            device = args.Session.DeviceId.Id ?? "";
        }
        catch { }
        try
        {
            GattWriteRequest request = await args.GetRequestAsync().AsTask().ConfigureAwait(false);
            if (request == null || request.Value == null)
            {
                return;
            }
            var reader = DataReader.FromBuffer(request.Value);
            var bytes = new byte[reader.UnconsumedBufferLength];
            reader.ReadBytes(bytes);

            // Mit Antwort muss der Aufrufer geantwortet werden, sonst konnte die Arbeit nicht ankommen.
            if (request.Option == GattWriteOption.WriteWithResponse)
            {
                request.Respond();
            }
            // Jede versendete Nachricht geht hier ein: Einzelteile werden je Nachricht sortiert und erst
            // als geschlossenes Ganzes übergeben.
            if (request.Offset == 0)
            {
                lock (boxes) { payload = Push(bytes); }
            }
        }
        catch { }
        finally
        {
            deferral.Complete();
        }
        if (payload != null)
        {
            Handle(Encoding.UTF8.GetString(payload), device);
        }
    }

    /// <summary>
    /// Incomplete incoming messages keyed by their one-byte id; only touched under lock(boxes).
    /// </summary>
    private Dictionary<byte, Box> boxes = new Dictionary<byte, Box>();

    /// <summary>
    /// Handles a line without a device id.
    /// </summary>
    private void Handle(string line)
    {
        Handle(line, "");
    }

    /// <summary>
    /// Parses one JSON object and dispatches on "t". Invalid JSON and the JSON null are dropped.
    /// hello and pair work for any device; every other kind requires the device to be in
    /// pairedDevices.
    /// </summary>
    private void Handle(string line, string device)
    {
        Dictionary<string, object> message;
        try
        {
            message = json.Deserialize<Dictionary<string, object>>(line);
        }
        catch
        {
            return;
        }
        if (message == null)
        {
            return;   // der JSON-Wert null
        }
        string kind = Field(message, "t");

        // Neue Gegenstelle, die Mini-Programme dürfen neu aufgebaut werden.
        if (kind == "hello")
        {
            // A hello forgets the icons already sent, lifts a send failure and arms freshPhone, so
            // the next buttons message sends everything again.
            NotePhone(message);
            programs.ForgetIcons(Field(message, "phone"));
            Interlocked.Exchange(ref sendBroken, 0);
            freshPhone = true;
            string token = Field(message, "token");
            bool known;
            lock (gate)
            {
                known = store.Contains(token);
                if (known)
                {
                    pairedDevices.Add(device);
                }
                else
                {
                    pairedDevices.Remove(device);
                }
            }
            // A known token turns sharing on; an unknown one also removes the device from the
            // paired set.
            if (known)
            {
                shareStats = 1;
            }
            Reply(known
                ? "{\"t\":\"ready\",\"name\":" + Quote(shownName) + ",\"host\":" + Quote(programs.Host) + "}"
                : "{\"t\":\"needPair\"}");
            return;
        }

        if (kind == "pair")
        {
            // Compared with the code under the lock; a match issues a new random token, stores it
            // and pairs this device. Every 8th miss in a row replaces the code and resets the
            // count.
            string entered = Field(message, "code").Trim();
            string issued = null;
            lock (gate)
            {
                if (entered == code)
                {
                    issued = Guid.NewGuid().ToString();
                    store.Add(issued);
                    pairedDevices.Add(device);
                    strikes = 0;
                }
                else
                {
                    strikes++;
                    if (strikes >= 8)
                    {
                        strikes = 0;
                        code = NewCode();
                    }
                }
            }
            if (issued != null)
            {
                NotePhone(message);
                shareStats = 1;
            }
            if (issued == null)
            {
                RefreshMenu();
            }
            // Sent only to the device that entered the code, and with the current epoch so the
            // epoch check in Reply keeps it.
            Reply(issued != null
                ? "{\"t\":\"paired\",\"token\":" + Quote(issued) + ",\"name\":" + Quote(shownName) + ",\"host\":" + Quote(programs.Host) + "}"
                : "{\"t\":\"sent\",\"id\":\"pair\",\"ok\":false}", false, Volatile.Read(ref programEpoch), device);
            return;
        }

        bool allowed;
        lock (gate)
        {
            allowed = pairedDevices.Contains(device);
        }
        if (!allowed)
        {
            return;
        }

        if (kind == "send")
        {
            string id = Field(message, "id");
            bool delivered = Injector.Inject(Field(message, "text"));
            Reply("{\"t\":\"sent\",\"id\":" + Quote(id) + ",\"ok\":" + (delivered ? "true" : "false") + "}");
            return;
        }

        if (kind == "buttons")
        {
            NotePhone(message);
            programs.Take(message);
            // Later buttons messages only update ProgramBook; the push below runs once per hello.
            if (!freshPhone)
            {
                return;
            }
            freshPhone = false;
            // Raising the epoch cancels any SchedulePrograms or SendIcons still running, and the
            // order message clears their queued pieces.
            int epoch = Interlocked.Increment(ref programEpoch);
            programs.RevokeLastIcon(phoneID);
            Reply(programs.OrderMessage(phoneID), true, epoch);
            Reply(WidgetBook.Shared.Json());

            ThreadPool.QueueUserWorkItem(delegate { SendIcons(epoch); });
            return;
        }

        if (kind == "media")
        {
            NowPlaying.Command(Field(message, "cmd"));
            return;
        }

        if (kind == "volume")
        {
            Machine.VolumeCommand(Field(message, "op"));
            return;
        }

        if (kind == "track")
        {
            // A failed parse leaves 0, so a missing dx or dy means no movement on that axis.
            int dx, dy;
            int.TryParse(Field(message, "dx"), out dx);
            int.TryParse(Field(message, "dy"), out dy);
            Pointer.Apply(dx, dy, Field(message, "act"));
            return;
        }

        if (kind == "open")
        {
            string id = Field(message, "id");
            string button = Field(message, "button");
            bool opened = programs.Launch(button);
            Reply("{\"t\":\"sent\",\"id\":" + Quote(id) + ",\"ok\":" + (opened ? "true" : "false") + "}");
        }
    }

    /// <summary>
    /// Returns "" for a missing key or a null value, otherwise the value as text, for example the
    /// number 12 as "12".
    /// </summary>
    private static string Field(Dictionary<string, object> message, string key)
    {
        return message.ContainsKey(key) && message[key] != null ? Convert.ToString(message[key]) ?? "" : "";
    }

    /// <summary>
    /// Backslashes are doubled first so the ones added for quotes and line breaks are not doubled
    /// again: a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string value)
    {
        if (value == null) { value = ""; }
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"";
    }

    /// <summary>
    /// Uses the current epoch, so the epoch check never drops these messages.
    /// </summary>
    private void Reply(string text)
    {
        Reply(text, false, Volatile.Read(ref programEpoch));
    }

    // Das Größenlimit des Partners steht erst nach der Anmeldung fest, darum rechnet die Pumpe unterwegs nach.
    // Mit device geht die Nachricht nur an dieses Telefon, sonst an alle.
    private void Reply(string text, bool dropWaiting, int epoch, string device = null)
    {
        if (notify == null || string.IsNullOrEmpty(text))
        {
            return;
        }
        try
        {
            ApplyLimit(notify.SubscribedClients);
        }
        catch { }
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        // Fünf Bytes bleiben je Stück für den Rahmen.
        int room = Math.Max(15, valueLimit - 5);
        int pieces = Math.Max(1, (bytes.Length + room - 1) / room);
        // The count has only 16 bits in the header, so larger texts are not sent.
        if (pieces > 65535)
        {
            return;
        }
        byte id;
        int index = 0;
        lock (outbound)
        {
            id = nextId;
            nextId++;
            // A message that does not clear the queue is dropped if a newer push has started since
            // its epoch was read.
            if (!dropWaiting && epoch != programEpoch)
            {
                return;
            }
            // Clearing also drops the unsent pieces of any earlier message, so a new program order
            // goes out first.
            if (dropWaiting)
            {
                outbound.Clear();
            }
            for (int seq = 0; seq < pieces; seq++)
            {
                int take = Math.Min(room, bytes.Length - index);
                byte[] piece = new byte[5 + take];
                piece[0] = id;
                piece[1] = (byte)(seq & 0xFF);
                piece[2] = (byte)((seq >> 8) & 0xFF);
                piece[3] = (byte)(pieces & 0xFF);
                piece[4] = (byte)((pieces >> 8) & 0xFF);
                if (take > 0)
                {
                    Buffer.BlockCopy(bytes, index, piece, 5, take);
                }
                outbound.Enqueue(new KeyValuePair<byte[], string>(piece, device));
                index += take;
            }
        }
        Pump();
    }

    // Eine Sendung jeweils, erst die Rückmeldung abwarten, dann die nächste.
    private int pumping;
    /// <summary>
    /// The flag lets only one loop run. Each piece waits for its notification to finish before the
    /// next is taken. A piece for a device that is no longer subscribed is skipped. Any failed
    /// status marks the stream broken and empties the queue.
    /// </summary>
    private async void Pump()
    {
        if (Interlocked.CompareExchange(ref pumping, 1, 0) != 0)
        {
            return;
        }
        try
        {
            while (notify != null && Volatile.Read(ref sendBroken) == 0)
            {
                KeyValuePair<byte[], string> piece;
                lock (outbound)
                {
                    if (outbound.Count == 0)
                    {
                        return;
                    }
                    piece = outbound.Dequeue();
                }
                var writer = new DataWriter();
                writer.WriteBytes(piece.Key);
                GattSubscribedClient only = null;
                if (piece.Value != null)
                {
                    foreach (GattSubscribedClient client in notify.SubscribedClients)
                    {
                        if (client.Session.DeviceId.Id == piece.Value) { only = client; }
                    }
                }
                // Der Schlüssel einer Kopplung geht nur an das Telefon, das den Code eingegeben hat.
                var results = piece.Value == null
                    ? await notify.NotifyValueAsync(writer.DetachBuffer()).AsTask().ConfigureAwait(false)
                    : only == null ? null : new[] { await notify.NotifyValueAsync(writer.DetachBuffer(), only).AsTask().ConfigureAwait(false) };
                if (results != null)
                {
                    foreach (var r in results)
                    {
                        if (r.Status != GattCommunicationStatus.Success)
                        {
                            // Der Strom ist gerissen, seine Reste bringen nichts mehr, bis der Partner neu bindet.
                            Interlocked.Exchange(ref sendBroken, 1);
                            lock (outbound)
                            {
                                outbound.Clear();
                            }
                            return;
                        }
                    }
                }
            }
        }
        catch { }
        finally
        {
            // Pieces can be queued after the loop saw an empty queue but before the flag was
            // reset; the check below starts a new run for them.
            Interlocked.Exchange(ref pumping, 0);
            bool waiting;
            lock (outbound)
            {
                waiting = outbound.Count > 0;
            }
            if (waiting && notify != null && Volatile.Read(ref sendBroken) == 0)
            {
                Pump();
            }
        }
    }

    /// <summary>
    /// Collects the pieces of one incoming message: Parts is indexed by sequence number, Count is
    /// the announced total, and Got counts the distinct pieces received.
    /// </summary>
    private class Box
    {
        public byte[][] Parts;
        public int Count;
        public int Got;
    }

    // Sortiert einen Teil ein, gibt die Nachricht zurück, sobald alle da sind.
    private byte[] Push(byte[] data)
    {
        // Rejects pieces shorter than the header, counts of 0 or above 8000, and sequence numbers
        // outside the count.
        if (data.Length < 5)
        {
            return null;
        }
        byte id = data[0];
        int seq = data[1] | (data[2] << 8);
        int pieces = data[3] | (data[4] << 8);
        if (pieces == 0 || pieces > 8000 || seq >= pieces)
        {
            return null;
        }
        Box box;
        // A new count under the same id means the id was reused for a new message, so the old
        // pieces are discarded.
        if (!boxes.TryGetValue(id, out box) || box.Count != pieces)
        {
            box = new Box { Count = pieces, Parts = new byte[pieces][] };
            boxes[id] = box;
        }
        var part = new byte[data.Length - 5];
        Buffer.BlockCopy(data, 5, part, 0, part.Length);
        // A repeated piece replaces its earlier copy without raising Got.
        if (box.Parts[seq] == null)
        {
            box.Got++;
        }
        box.Parts[seq] = part;
        if (box.Got < pieces)
        {
            return null;
        }
        // With id 3 and two pieces, seq 1 may come first (Got 1); seq 0 then makes Got 2, and the
        // parts are joined in sequence order, not arrival order.
        boxes.Remove(id);
        int size = 0;
        for (int i = 0; i < pieces; i++)
        {
            if (box.Parts[i] == null)
            {
                return null;
            }
            size += box.Parts[i].Length;
        }
        var all = new byte[size];
        int at = 0;
        for (int i = 0; i < pieces; i++)
        {
            Buffer.BlockCopy(box.Parts[i], 0, all, at, box.Parts[i].Length);
            at += box.Parts[i].Length;
        }
        return all;
    }

    /// <summary>
    /// Can be called from any thread; it hops to the form's thread and swaps in a freshly built
    /// menu.
    /// </summary>
    private void RefreshMenu()
    {
        if (pump.InvokeRequired)
        {
            pump.BeginInvoke((Action)RefreshMenu);
            return;
        }
        ContextMenuStrip old = icon.ContextMenuStrip;
        icon.ContextMenuStrip = BuildMenu();
        if (old != null)
        {
            // Erst nach dem Klick, der gerade noch im alten Menü läuft.
            pump.BeginInvoke((Action)old.Dispose);
        }
    }

    /// <summary>
    /// Returns Tongue.T applied to the German text.
    /// </summary>
    private string L(string de, string en)
    {
        return Tongue.T(de);
    }

    /// <summary>
    /// Also puts the current code into the tray tooltip. The status line shows the phone name while
    /// connected, otherwise the last setup problem or the ready text.
    /// </summary>
    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        icon.Text = "Tippdeck " + code;

        string status = clients > 0
            ? (phoneName.Length == 0 ? L("Verbunden", "Connected") : Tongue.F("Verbunden mit %@", phoneName))
            : (problem.Length == 0 ? L("Bereit über Bluetooth", "Ready over Bluetooth") : Tongue.T(problem));
        menu.Items.Add(status).Enabled = false;
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Tongue.F("Koppelcode %@", code)).Enabled = false;
        menu.Items.Add(Tongue.F("Sichtbar als %@", shownName)).Enabled = false;
        menu.Items.Add(L("Code erneuern", "New code"), null, delegate { lock (gate) { strikes = 0; code = NewCode(); } RefreshMenu(); });
        // Removes every stored token and paired device and issues a new code, so every phone has
        // to pair again.
        menu.Items.Add(L("Kopplungen lösen", "Forget paired phones"), null, delegate { lock (gate) { store.RemoveAll(); pairedDevices.Clear(); strikes = 0; code = NewCode(); } RefreshMenu(); });
        menu.Items.Add(L("Programme zuordnen", "Assign programs"), null, delegate { ShowAssign(); });
        menu.Items.Add(L("Widgets", "Widgets"), null, delegate { ShowWidgets(); });
        menu.Items.Add(new ToolStripSeparator());
        AddLanguage(menu);
        menu.Items.Add("Support", null, delegate { try { System.Diagnostics.Process.Start("https://tippdeck.example/support"); } catch { } });
        menu.Items.Add(L("Beenden", "Quit"), null, delegate { ExitThread(); });
        return menu;
    }

    /// <summary>
    /// Builds the language submenu and checks the current choice; a pick rebuilds the menu and
    /// tells any open window to switch language.
    /// </summary>
    private void AddLanguage(ContextMenuStrip menu)
    {
        ToolStripMenuItem language = new ToolStripMenuItem(Tongue.T("Sprache"));
        foreach (Tongue.Choice choice in Tongue.Choices)
        {
            ToolStripMenuItem one = new ToolStripMenuItem(choice.Id == "system" ? Tongue.T("Systemsprache") : choice.Name);
            one.Checked = Tongue.Code == choice.Id;
            // Holds this item's id for its own click handler.
            string pick = choice.Id;
            one.Click += delegate
            {
                Tongue.Code = pick;
                RefreshMenu();
                if (assignWindow != null) { assignWindow.ApplyLanguage(); }
                if (widgetWindow != null) { widgetWindow.ApplyLanguage(); }
            };
            language.DropDownItems.Add(one);
        }
        menu.Items.Add(language);
    }

    /// <summary>
    /// Turns four random bytes into a number below one million and pads it to six digits:
    /// 4,000,123,456 gives "123456", and 42 gives "000042".
    /// </summary>
    private static string NewCode()
    {
        byte[] buffer = new byte[4];
        using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
        {
            rng.GetBytes(buffer);
        }
        return (BitConverter.ToUInt32(buffer, 0) % 1000000).ToString("D6");
    }

    /// <summary>
    /// Hides the tray icon before the message loop ends so it does not stay next to the clock.
    /// </summary>
    protected override void ExitThreadCore()
    {
        icon.Visible = false;
        base.ExitThreadCore();
    }
}
