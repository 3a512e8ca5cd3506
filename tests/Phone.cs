/*
 * Tray starts the real TrayApp on a free loopback port and reads its tray menu by reflection;
 * Phone is a TCP client sending and receiving one JSON message per line. A reader thread queues
 * incoming lines, and Next drains that queue on the test thread inside Desk.Pump, so the tray's
 * UI-thread work keeps running during waits. Pair chains hello, needPair and a pair with the code
 * read from the menu, and returns the token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// The real tray program of this test, on a loopback port of its own, as the stand-in radio
/// serves it.
/// </summary>
sealed class Tray : IDisposable
{
    public readonly TrayApp App;

    public Tray()
    {
        // Port 0 makes the system pick a free port; the listener is stopped so the tray can bind
        // it, and TIPPDECK_LINK_PORT must be set before TrayApp is built.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("TIPPDECK_LINK_PORT", Port.ToString());
        App = new TrayApp();
        Desk.Pump(() => false, 200);
    }

    public int Port { get; private set; }

    // The tray menu as the user sees it after a right-click.
    public ToolStripItemCollection Menu
    {
        get
        {
            Desk.Pump(() => false, 100);
            // Reads the private icon field of TrayApp to reach its menu.
            var icon = (NotifyIcon)typeof(TrayApp).GetField("icon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(App);
            return icon.ContextMenuStrip.Items;
        }
    }

    public string Code
    {
        // The code is the menu text after "Koppelcode ", which is 11 characters long, so
        // Substring(11) leaves only the code.
        get { return Menu.Cast<ToolStripItem>().Select(item => item.Text).First(text => text.StartsWith("Koppelcode ")).Substring(11); }
    }

    public void Click(string text)
    {
        // First throws when no item has this exact text.
        Menu.Cast<ToolStripItem>().First(item => item.Text == text).PerformClick();
        Desk.Pump(() => false, 100);
    }

    public Phone Connect() { return new Phone(Port); }

    public void Dispose() { App.ExitThread(); App.Dispose(); }
}

/// <summary>
/// One phone: a line a message each way.
/// </summary>
sealed class Phone : IDisposable
{
    /// <summary>
    /// Shared by all phones; MaxJsonLength is raised for base64 icons and pictures.
    /// </summary>
    static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    readonly TcpClient client;
    readonly StreamWriter output;
    readonly BlockingCollection<string> lines = new BlockingCollection<string>();

    public Phone(int port)
    {
        client = new TcpClient("127.0.0.1", port);
        var stream = client.GetStream();
        // UTF8Encoding(false) writes no byte order mark, and AutoFlush with NewLine "\n" sends
        // each message as one line at once.
        output = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        var input = new StreamReader(stream, Encoding.UTF8);
        // The thread ends when the connection closes, swallowing the error; as a background thread
        // it does not keep the process alive.
        new Thread(delegate() { try { string line; while ((line = input.ReadLine()) != null) lines.Add(line); } catch { } }) { IsBackground = true }.Start();
        Desk.Pump(() => false, 200);
    }

    public void Send(string message) { output.WriteLine(message); }

    // The next message of this kind (that passes the check), skipping the others; null when none
    // came in time.
    public Dictionary<string, object> Next(string kind, int milliseconds = 4000, Func<Dictionary<string, object>, bool> check = null)
    {
        Dictionary<string, object> found = null;
        Desk.Pump(delegate
        {
            string line;
            // Messages of other kinds are taken off the queue and dropped, so a later Next never
            // sees them; after the first match the rest stay queued.
            while (found == null && lines.TryTake(out line))
            {
                var message = json.Deserialize<Dictionary<string, object>>(line);
                if (Convert.ToString(message["t"]) == kind && (check == null || check(message))) found = message;
            }
            return found != null;
        }, milliseconds);
        return found;
    }

    public Dictionary<string, object> Ask(string message, string kind)
    {
        Send(message);
        // Earlier queued messages are not cleared, so an older one of this kind is returned first.
        return Next(kind);
    }

    public string Pair(Tray tray, string phone)
    {
        Send("{\"t\":\"hello\",\"phone\":\"" + phone + "\",\"name\":\"Pixel\"}");
        Next("needPair");
        // The code is read from the tray menu each time, so pairing works after the code has been
        // renewed.
        return (string)Ask("{\"t\":\"pair\",\"phone\":\"" + phone + "\",\"name\":\"Pixel\",\"code\":\"" + tray.Code + "\"}", "paired")["token"];
    }

    public void Dispose() { client.Close(); }
}
