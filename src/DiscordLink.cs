/*
 * Shows the Discord user name and current voice channel, read over a WebSocket on the local
 * machine. Kick starts Run on a background thread, at most one at a time. Run connects, trades an
 * authorization code for a token if none is stored, authenticates, asks for the channel and writes
 * title and detail under gate. Snap reads that pair under the same lock, while Command carries
 * each request and Dig picks fields from its JSON reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class DiscordLink
{
    /// <summary>
    /// Guards title and detail, which Run's thread writes and Snap reads.
    /// </summary>
    private static readonly object gate = new object();
    private static string title = "";
    private static string detail = "";
    /// <summary>
    /// Set to 1 while a Run thread is active; Kick sets it and the thread's finally clears it.
    /// </summary>
    private static int working;

    public static Dictionary<string, string> Snap()
    {
        lock (gate)
        {
            // Both empty, as before any run or after Run found no id or secret, gives an empty
            // map; otherwise an extra missing entry with an empty value is included.
            if (title.Length == 0 && detail.Length == 0) return new Dictionary<string, string>();
            return new Dictionary<string, string> { { "title", title }, { "detail", detail }, { "missing", "" } };
        }
    }

    public static void Kick()
    {
        // Exchange returns the old value, so a second Kick during an active run does nothing.
        if (Interlocked.Exchange(ref working, 1) == 1) return;
        new Thread(delegate()
        {
            try { Run(); } finally { Interlocked.Exchange(ref working, 0); }
        }) { IsBackground = true }.Start();
    }

    private static void Run()
    {
        string client = (WidgetSetup.Read("discordId") ?? "").Trim();
        string secret = (WidgetSetup.Read("discordSecret") ?? "").Trim();
        // Without an id and a secret the status is cleared, so Snap returns an empty map.
        if (client.Length == 0 || secret.Length == 0) { lock (gate) { title = ""; detail = ""; } return; }
        ClientWebSocket socket = Connect(client);
        if (socket == null) { lock (gate) { title = "Discord"; detail = Tongue.T("Discord läuft nicht"); } return; }
        try
        {
            string token = WidgetSetup.Read("discordToken");
            if (string.IsNullOrEmpty(token))
            {
                // The AUTHORIZE reply gets up to 80 seconds, and its data.code is then traded for
                // a token through Exchange.
                string code = Dig(Command(socket, "{\"cmd\":\"AUTHORIZE\",\"nonce\":\"1\",\"args\":{\"client_id\":" + BoardFeed.Quote(client) + ",\"scopes\":[\"identify\",\"rpc\"]}}", "AUTHORIZE", 80), "data", "code");
                token = code.Length == 0 ? "" : Exchange(code, client, secret);
                if (token.Length == 0) { lock (gate) { title = "Discord"; detail = Tongue.T("Bitte in Discord bestätigen"); } return; }
                // The stored token lets later runs go straight to AUTHENTICATE.
                WidgetSetup.Write("discordToken", token);
            }
            Dictionary<string, object> answer = Command(socket, "{\"cmd\":\"AUTHENTICATE\",\"nonce\":\"2\",\"args\":{\"access_token\":" + BoardFeed.Quote(token) + "}}", "AUTHENTICATE", 8);
            string who = Dig(answer, "data", "user", "username");
            // A stored token the client rejected is erased so the next run starts authorisation
            // again; without an answer it is kept.
            if (who.Length == 0) { if (answer != null) WidgetSetup.Write("discordToken", ""); lock (gate) { title = "Discord"; detail = Tongue.T("Bitte in Discord bestätigen"); } return; }
            // An empty name, which includes a missing reply, puts the fixed fallback text in
            // detail instead.
            string channel = Dig(Command(socket, "{\"cmd\":\"GET_SELECTED_VOICE_CHANNEL\",\"nonce\":\"3\",\"args\":{}}", "GET_SELECTED_VOICE_CHANNEL", 6), "data", "name");
            lock (gate) { title = who; detail = channel.Length == 0 ? Tongue.T("Nicht im Sprachkanal") : channel; }
        }
        finally
        {
            // Abort's exceptions are ignored so that Dispose still runs.
            try { socket.Abort(); } catch { }
            socket.Dispose();
        }
    }

    private static ClientWebSocket Connect(string client)
    {
        // Tries ten consecutive local ports and returns the first socket that reaches Open within
        // 1.2 seconds. Each failed socket is disposed before the next port, and null means that no
        // port answered.
        for (int port = 6463; port <= 6472; port++)
        {
            ClientWebSocket socket = new ClientWebSocket();
            try { socket.Options.SetRequestHeader("Origin", "https://discord.com"); }
            catch { }
            try
            {
                if (!socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/?v=1&client_id=" + client), CancellationToken.None).Wait(1200) || socket.State != WebSocketState.Open) { socket.Dispose(); continue; }
                return socket;
            }
            catch { socket.Dispose(); continue; }
        }
        return null;
    }

    /// <summary>
    /// Returns the first message whose cmd equals the expected one within the given seconds. A send
    /// failure, a close, a receive error or a timeout gives null, and messages with another cmd are
    /// read and dropped.
    /// </summary>
    private static Dictionary<string, object> Command(ClientWebSocket socket, string payload, string cmd, int seconds)
    {
        byte[] outBytes = Encoding.UTF8.GetBytes(payload);
        try { socket.SendAsync(new ArraySegment<byte>(outBytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait(2000); }
        catch { return null; }
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            byte[] buffer = new byte[65536];
            StringBuilder text = new StringBuilder();
            try
            {
                WebSocketReceiveResult part;
                do
                {
                    // The receive is bounded by the same deadline; on timeout the caller's finally
                    // aborts the socket.
                    var receiving = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    // The remaining time is clamped at 0 because a wait of -1 means forever and
                    // lower values throw.
                    if (!receiving.Wait(Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds))) return null;
                    part = receiving.Result;
                    if (part.MessageType == WebSocketMessageType.Close) return null;
                    text.Append(Encoding.UTF8.GetString(buffer, 0, part.Count));
                } while (!part.EndOfMessage);
            }
            catch { return null; }
            Dictionary<string, object> msg = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text.ToString());
            if (msg != null && Convert.ToString(msg.ContainsKey("cmd") ? msg["cmd"] : "") == cmd) return msg;
        }
        return null;
    }

    /// <summary>
    /// Walks nested maps key by key and returns "" as soon as a step is missing or is not a map;
    /// data, user, username yields the name as a string.
    /// </summary>
    private static string Dig(Dictionary<string, object> body, params string[] path)
    {
        object node = body;
        foreach (string part in path)
        {
            Dictionary<string, object> dict = node as Dictionary<string, object>;
            if (dict == null || !dict.ContainsKey(part)) return "";
            node = dict[part];
        }
        return Convert.ToString(node) ?? "";
    }

    private static string Exchange(string code, string client, string secret)
    {
        try
        {
            // POSTs the code as a form to the token endpoint under the discordUrl address, with a
            // 12 second timeout. Any failure, or a reply without access_token, yields "".
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BoardFeed.Address("discordUrl", "https://discord.com") + "/api/oauth2/token");
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Timeout = 12000;
            string body = "grant_type=authorization_code&code=" + Uri.EscapeDataString(code) + "&client_id=" + Uri.EscapeDataString(client) + "&client_secret=" + Uri.EscapeDataString(secret) + "&redirect_uri=" + Uri.EscapeDataString("http://127.0.0.1");
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                Dictionary<string, object> found = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                return found != null && found.ContainsKey("access_token") ? Convert.ToString(found["access_token"]) : "";
            }
        }
        catch { return ""; }
    }
}
