#!/usr/bin/env python3
"""Stand-in for the outside services the widgets ask, answering on 127.0.0.1 from services.json:
- Open-Meteo: GET /v1/search (geocoding) and GET /v1/forecast (current temperature and weather
  code, today's sunrise and sunset);
- Steam Web API: ResolveVanityURL, GetFriendList, GetPlayerSummaries, GetRecentlyPlayedGames,
  GetOwnedGames, each checking the key;
- Discord: POST /api/oauth2/token (code for token);
on one HTTP port (first argument, default 7020), and the Discord client's local RPC websocket on
127.0.0.1:6463 (AUTHORIZE, AUTHENTICATE, GET_SELECTED_VOICE_CHANNEL).
Point the program at it with sources.json: meteoGeoUrl, meteoUrl, steamUrl and discordUrl set to
http://127.0.0.1:PORT."""
import base64, hashlib, json, os, socket, struct, sys, threading
from datetime import date
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

DATA = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "services.json"), encoding="utf-8"))


def meteo(path, query):
    places = DATA["places"]
    if path == "/v1/search":
        name = query.get("name", [""])[0].lower()
        found = [p for p in places if p["name"].lower() == name][: int(query.get("count", ["10"])[0])]
        return {"results": [{"name": p["name"], "latitude": p["latitude"], "longitude": p["longitude"]} for p in found]} if found else {}
    if path == "/v1/forecast":
        lat, lon = float(query["latitude"][0]), float(query["longitude"][0])
        place = min(places, key=lambda p: (p["latitude"] - lat) ** 2 + (p["longitude"] - lon) ** 2)
        today = date.today().isoformat()
        return {"current": {"temperature_2m": place["temperature"], "weather_code": place["weather_code"]},
                "daily": {"time": [today], "sunrise": [today + "T" + place["sunrise"]], "sunset": [today + "T" + place["sunset"]]}}
    return None


def steam(path, query):
    steam = DATA["steam"]
    if query.get("key", [""])[0] != steam["key"]:
        return 403, {}
    players = steam["players"]
    one = lambda: players.get(query.get("steamid", [""])[0])
    if path == "/ISteamUser/ResolveVanityURL/v1/":
        sid = steam["vanity"].get(query.get("vanityurl", [""])[0])
        return 200, {"response": {"success": 1, "steamid": sid} if sid else {"success": 42}}
    if path == "/ISteamUser/GetPlayerSummaries/v2/":
        ids = query.get("steamids", [""])[0].split(",")
        summary = lambda sid: dict({"steamid": sid}, **{k: v for k, v in players[sid].items() if k in ("personaname", "personastate", "gameextrainfo")})
        return 200, {"response": {"players": [summary(sid) for sid in ids if sid in players]}}
    if path == "/ISteamUser/GetFriendList/v1/" and one():
        return 200, {"friendslist": {"friends": [{"steamid": f, "relationship": "friend"} for f in one().get("friends", [])]}}
    if path == "/IPlayerService/GetRecentlyPlayedGames/v1/" and one():
        games = [{"name": g} for g in one().get("recent", [])][: int(query.get("count", ["99"])[0])]
        return 200, {"response": {"total_count": len(games), "games": games}}
    if path == "/IPlayerService/GetOwnedGames/v1/" and one():
        return 200, {"response": {"game_count": len(one().get("games", [])), "games": one().get("games", [])}}
    return 404, {}


class Web(BaseHTTPRequestHandler):
    def answer(self, status, body):
        raw = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def do_GET(self):
        url = urlparse(self.path)
        query = parse_qs(url.query)
        found = meteo(url.path, query)
        if found is not None:
            return self.answer(200, found)
        self.answer(*steam(url.path, query))

    def do_POST(self):
        form = parse_qs(self.rfile.read(int(self.headers.get("Content-Length", "0"))).decode())
        discord = DATA["discord"]
        given = {k: v[0] for k, v in form.items()}
        if urlparse(self.path).path == "/api/oauth2/token" and given.get("grant_type") == "authorization_code" \
                and given.get("code") == discord["code"] and given.get("client_id") == discord["client_id"] \
                and given.get("client_secret") == discord["client_secret"]:
            return self.answer(200, {"access_token": discord["access_token"], "token_type": "Bearer"})
        self.answer(400, {"error": "invalid_grant"})

    def log_message(self, *args):
        pass


def frame(text):
    raw = text.encode()
    head = bytes([0x81, len(raw)]) if len(raw) < 126 else bytes([0x81, 126]) + struct.pack(">H", len(raw))
    return head + raw


def read_frame(conn):
    head = conn.recv(2, socket.MSG_WAITALL)
    if len(head) < 2 or head[0] & 0x0F == 8:
        return None
    size = head[1] & 0x7F
    if size == 126:
        size = struct.unpack(">H", conn.recv(2, socket.MSG_WAITALL))[0]
    elif size == 127:
        size = struct.unpack(">Q", conn.recv(8, socket.MSG_WAITALL))[0]
    mask = conn.recv(4, socket.MSG_WAITALL) if head[1] & 0x80 else b"\0\0\0\0"
    body = conn.recv(size, socket.MSG_WAITALL) if size else b""
    return bytes(b ^ mask[i % 4] for i, b in enumerate(body)).decode()


def rpc(conn):
    discord = DATA["discord"]
    try:
        request = b""
        while b"\r\n\r\n" not in request:
            part = conn.recv(4096)
            if not part:
                return
            request += part
        lines = request.decode().split("\r\n")
        client = parse_qs(urlparse(lines[0].split(" ")[1]).query).get("client_id", [""])[0]
        key = next(l.split(":", 1)[1].strip() for l in lines if l.lower().startswith("sec-websocket-key:"))
        accept = base64.b64encode(hashlib.sha1((key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11").encode()).digest()).decode()
        conn.sendall(("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                      "Sec-WebSocket-Accept: " + accept + "\r\n\r\n").encode())
        conn.sendall(frame(json.dumps({"cmd": "DISPATCH", "evt": "READY", "data": {"v": 1}})))
        authed = False
        while True:
            text = read_frame(conn)
            if text is None:
                return
            message = json.loads(text)
            cmd, args, reply = message.get("cmd"), message.get("args", {}), {"cmd": message.get("cmd"), "nonce": message.get("nonce")}
            if cmd == "AUTHORIZE" and client == discord["client_id"] and args.get("client_id") == client:
                reply["data"] = {"code": discord["code"]}
            elif cmd == "AUTHENTICATE" and args.get("access_token") == discord["access_token"]:
                authed = True
                reply["data"] = {"user": {"username": discord["username"]}}
            elif cmd == "GET_SELECTED_VOICE_CHANNEL" and authed:
                reply["data"] = {"name": discord["voice_channel"]} if discord.get("voice_channel") else None
            else:
                reply.update({"evt": "ERROR", "data": {"code": 4000, "message": "refused"}})
            conn.sendall(frame(json.dumps(reply)))
    except (OSError, ValueError, StopIteration):
        pass
    finally:
        conn.close()


def serve_rpc():
    server = socket.socket()
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", 6463))
    server.listen()
    while True:
        conn, _ = server.accept()
        threading.Thread(target=rpc, args=(conn,), daemon=True).start()


if __name__ == "__main__":
    threading.Thread(target=serve_rpc, daemon=True).start()
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 7020), Web).serve_forever()
