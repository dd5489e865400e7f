#!/usr/bin/env python3
"""TalvaVik portal STAND-IN (not the real site).

Stands in for the racing web portal the bridge talks to: the https hosts portal.example,
race-portal.example, racing-portal.example, driver-portal.example, simrace-hub.example,
results.example and events-site.example, plus the realtime websocket
wss://portal.example/ws/bridge/realtime/. Python 3 standard library only.

- Serves HTTPS on 127.0.0.1:443 (certificate made by ./start) and routes on Host + path (ROUTES below).
- Reads its data from the JSON files in ./data on every request (edits show up at once; those of users,
  schedule, events, hotlaps, release and plugin are also announced on the websocket): users.json (logins,
  roles, module permissions, profile stats), schedule.json (recurring upcoming races), events.json (events
  and awards; "start_in_hours" here and in schedule.json counts from the stand-in's start hour), hotlaps.json
  (laps already on the site), release.json (latest bridge release; its zip is built here), plugin.json
  (+ the plugin file it names; "sha256" empty = computed from the file), shared_laps.json (shared telemetry
  laps already on the site, with their points), brands.json (brand logo files served).
- Stores everything the program posts in ./state/store.json (git-ignored) and answers the read
  endpoints from it (home feed laps/records, shared laps, race-control queue, profile counters...).
- Each change of its data pushes {"type":"signal","topic":...} to every websocket client.
- Admin (any host): POST /admin/race-control {"text","title","target","priority","display_seconds"}
  queues a race-control message; POST /admin/signal {"topic"} pushes a signal;
  GET /admin/store[?kind=hotlaps] shows what was stored.
Run: python3 server.py [--port 443] [--cert state/certs/server.crt --key state/certs/server.key]
"""
import argparse, base64, datetime, glob, hashlib, hmac, json, math, os, queue, re, select, socket
import ssl, struct, sys, threading, time, urllib.parse, zipfile, zlib
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = os.path.join(HERE, "data")
STATE = os.path.join(HERE, "state")
HOTLAPS_API_KEY = "YOUR_HOTLAPS_API_KEY"
BRIDGE_KEY = "YOUR_BRIDGE_KEY"
BRIDGE_SIGNING_SECRET = "YOUR_BRIDGE_SIGNING_SECRET"
RESULTS_SECRET = "REPLACE_WITH_SIGNING_SECRET"
PLUGIN_FILE = "rFactor2SharedMemoryMapPlugin64.dll"
WS_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"


def now_utc():
    return datetime.datetime.now(datetime.timezone.utc)


STARTED = None  # set at start: dated data ("start_in_hours") counts from it, so it stays upcoming whenever the stand-in runs


def starts_at(item):
    return STARTED + datetime.timedelta(hours=float(item["start_in_hours"]))


def iso(dt=None):
    return (dt or now_utc()).isoformat(timespec="seconds").replace("+00:00", "Z")


def load_data(name, default):
    try:
        with open(os.path.join(DATA, name), encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return default


def lap_text(ms):
    ms = int(ms or 0)
    return "%d:%02d.%03d" % (ms // 60000, ms // 1000 % 60, ms % 1000) if ms > 0 else "--:--.---"


# ---------------------------------------------------------------- store (what the program posted)
class Store:
    KINDS = ("hotlaps", "race_live", "telemetry", "snapshots", "xml_results", "rating_results", "race_control",
             "raceguard_sessions", "raceguard_registrations", "raceguard_telemetry", "shared_laps",
             "director_requests")
    LIMITS = {"hotlaps": 2000, "xml_results": 500, "rating_results": 500, "shared_laps": 300,
              "raceguard_telemetry": 200, "director_requests": 50, "raceguard_registrations": 100}

    def __init__(self, path):
        self.path, self.lock, self.dirty = path, threading.RLock(), False
        try:
            with open(path, encoding="utf-8") as f:
                self.data = json.load(f)
        except (FileNotFoundError, ValueError):
            self.data = {}
        for k in self.KINDS:
            self.data.setdefault(k, {} if k in ("race_live", "telemetry", "snapshots", "raceguard_sessions") else [])
        self.data.setdefault("next_id", 1)
        threading.Thread(target=self._saver, daemon=True).start()

    def new_id(self):
        with self.lock:
            n = self.data["next_id"]
            self.data["next_id"] = n + 1
            return n

    def append(self, kind, item):
        with self.lock:
            items = self.data[kind]
            items.append(item)
            del items[:max(0, len(items) - self.LIMITS.get(kind, 1000))]
            self.dirty = True
        return item

    def put(self, kind, key, item):
        with self.lock:
            self.data[kind][key] = item
            self.dirty = True
        return item

    def touch(self):
        with self.lock:
            self.dirty = True

    def _saver(self):
        while True:
            time.sleep(1)
            with self.lock:
                if not self.dirty:
                    continue
                text = json.dumps(self.data, ensure_ascii=False)
                self.dirty = False
            tmp = self.path + ".tmp"
            with open(tmp, "w", encoding="utf-8") as f:
                f.write(text)
            os.replace(tmp, self.path)


# ---------------------------------------------------------------- realtime websocket (RFC 6455, server side)
class Realtime:
    def __init__(self):
        self.clients, self.lock, self.last = [], threading.Lock(), {}

    def push(self, topic, min_interval=0.0):
        """Queue one signal frame for every connected client; high-rate topics are throttled."""
        t = time.time()
        with self.lock:
            if min_interval and t - self.last.get(topic, 0) < min_interval:
                return
            self.last[topic] = t
            frame = ws_frame(0x1, json.dumps({"type": "signal", "topic": topic, "at": iso()}).encode())
            for q in self.clients:
                q.put(frame)

    def serve(self, sock):
        q = queue.Queue()
        with self.lock:
            self.clients.append(q)
        try:
            while True:
                while not q.empty():
                    sock.sendall(q.get())
                readable = sock.pending() if isinstance(sock, ssl.SSLSocket) else 0
                if not readable:
                    readable = select.select([sock], [], [], 0.25)[0]
                if not readable:
                    continue
                opcode, payload = ws_read_frame(sock)
                if opcode is None or opcode == 0x8:
                    try:
                        sock.sendall(ws_frame(0x8, payload[:2] if payload else b""))
                    except OSError:
                        pass
                    return
                if opcode == 0x9:
                    sock.sendall(ws_frame(0xA, payload))
        except (OSError, ValueError):
            return
        finally:
            with self.lock:
                self.clients.remove(q)


def ws_frame(opcode, payload):
    n = len(payload)
    head = bytes([0x80 | opcode])
    if n < 126:
        head += bytes([n])
    elif n < 65536:
        head += bytes([126]) + struct.pack(">H", n)
    else:
        head += bytes([127]) + struct.pack(">Q", n)
    return head + payload


def recv_exact(sock, n):
    buf = b""
    while len(buf) < n:
        chunk = sock.recv(n - len(buf))
        if not chunk:
            return None
        buf += chunk
    return buf


def ws_read_frame(sock):
    head = recv_exact(sock, 2)
    if head is None:
        return None, b""
    opcode, masked, n = head[0] & 0x0F, head[1] & 0x80, head[1] & 0x7F
    if n == 126:
        n = struct.unpack(">H", recv_exact(sock, 2))[0]
    elif n == 127:
        n = struct.unpack(">Q", recv_exact(sock, 8))[0]
    mask = recv_exact(sock, 4) if masked else b"\0\0\0\0"
    data = recv_exact(sock, n) if n else b""
    if data is None or mask is None:
        return None, b""
    return opcode, bytes(b ^ mask[i % 4] for i, b in enumerate(data))


# ---------------------------------------------------------------- small helpers
def png_bytes(seed, size=96):
    """A square PNG in a colour derived from seed (avatars, logos, event images)."""
    h = hashlib.sha256(seed.encode()).digest()
    c1, c2 = h[0:3], h[3:6]
    rows = []
    for y in range(size):
        row = bytearray(b"\x00")
        for x in range(size):
            c = c1 if (x + y) < size else c2
            row += c
        rows.append(bytes(row))
    raw = b"".join(rows)

    def chunk(kind, body):
        return struct.pack(">I", len(body)) + kind + body + struct.pack(">I", zlib.crc32(kind + body) & 0xFFFFFFFF)

    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", size, size, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b""))


def check_signature(headers, body, prefix, secret):
    ts, nonce, sig = (headers.get("%s-%s" % (prefix, k), "") for k in ("Timestamp", "Nonce", "Signature"))
    if not ts or not nonce or not sig:
        return False
    expected = hmac.new(secret.encode(), ts.encode() + b"\n" + nonce.encode() + b"\n" + body, hashlib.sha256).hexdigest()
    return hmac.compare_digest(expected, sig.strip().lower())


def find_user(login):
    login = (login or "").strip().lower()
    for u in load_data("users.json", []):
        if login and login in (str(u.get("username", "")).lower(), str(u.get("email", "")).lower()):
            return u
    return None


def user_by_id(uid):
    for u in load_data("users.json", []):
        if str(u.get("id")) == str(uid):
            return u
    return None


def permissions_of(user):
    return {"role": user.get("role", "DRIVER"), "modules": user.get("modules", {})}


class Reply(Exception):
    def __init__(self, status, body):
        self.status, self.body = status, body


def need(cond, status, body):
    if not cond:
        raise Reply(status, body)


# ---------------------------------------------------------------- handlers: req has .q (query dict), .json, .body, .headers, .match
def h_login(s, req):
    body = req.json or {}
    username, password = str(body.get("username", "")).strip(), body.get("password", "")
    need(username and password, 400, {"ok": False, "message": "Identifiant et mot de passe requis"})
    user = find_user(username)
    if user is None or user.get("password") != password:
        return 200, {"ok": False, "message": "Identifiant ou mot de passe incorrect"}
    answer = {"ok": True, "message": "Connexion OK", "username": user["username"], "user_id": user["id"],
              "race_control_scope": user.get("race_control_scope", "user:%s" % user["id"])}
    if user.get("permissions_at_login", True):
        answer.update(permissions_of(user))
    return 200, answer


def h_me(s, req):
    user = user_by_id(req.q.get("user_id", "")) or find_user(req.q.get("username", ""))
    need(user is not None, 404, {"ok": False, "message": "Utilisateur inconnu"})
    return 200, dict(ok=True, user_id=user["id"], username=user["username"], **permissions_of(user))


def h_driver_stats(s, req):
    user = find_user(req.q.get("account", ""))
    need(user is not None, 404, {"ok": False, "message": "Compte inconnu"})
    st = dict(user.get("stats", {}))
    races, wins, podiums = st.get("races", 0), st.get("wins", 0), st.get("podiums", 0)
    with s.store.lock:  # races the bridge finished through RaceGuard count on top of the site's history
        for sess in s.store.data["raceguard_sessions"].values():
            if str(sess.get("user_id")) == str(user["id"]) and sess.get("finished"):
                pos = int(sess.get("finish", {}).get("position") or 0)
                races, wins, podiums = races + 1, wins + (pos == 1), podiums + (0 < pos <= 3)
    return 200, {"driver_name": user.get("display_name", user["username"]), "country": user.get("country", ""),
                 "role": user.get("role", "DRIVER"), "avatar_url": user.get("avatar_url", "/media/avatars/%s.png" % user["username"]),
                 "has_srh": "srh_dr" in st, "srh_enabled": st.get("srh_enabled", True), "races": races, "wins": wins,
                 "podiums": podiums, "srh_dr": st.get("srh_dr", 0), "srh_dr_badge": st.get("srh_dr_badge", ""),
                 "srh_sr": st.get("srh_sr", 0), "srh_sr_badge": st.get("srh_sr_badge", "")}


def h_image(s, req):
    name = req.match.group("name")
    if req.match.groupdict().get("kind") == "marques":
        need(name in load_data("brands.json", []), 404, {"ok": False, "message": "logo inconnu"})
    elif req.match.groupdict().get("kind") == "avatars":
        need(find_user(name.rsplit(".", 1)[0]) is not None, 404, {"ok": False, "message": "avatar inconnu"})
    return 200, ("image/png", png_bytes(req.host + "/" + name))


def countdown(minutes):
    if minutes >= 1440:
        return "Dans %d j %02d h" % (minutes // 1440, minutes % 1440 // 60)
    return "Dans %d h %02d" % divmod(minutes, 60) if minutes >= 60 else "Dans %d min" % minutes


def schedule_group(group, now):
    races = []
    for r in group.get("races", []):
        minutes = int(r.get("race_minutes", 20))
        if "start_in_hours" in r:
            start = starts_at(r)
        else:  # recurring: every N minutes from offset_minutes after 1970-01-01 00:00 UTC
            period, offset = int(r.get("every_minutes", 60)) * 60, int(r.get("offset_minutes", 0)) * 60
            k = math.floor((now.timestamp() - offset) / period)
            start = datetime.datetime.fromtimestamp(k * period + offset, datetime.timezone.utc)
            if start + datetime.timedelta(minutes=minutes) <= now:
                start += datetime.timedelta(seconds=period)
        end = start + datetime.timedelta(minutes=minutes)
        if end <= now:
            continue
        live = start <= now
        left = int((end - now).total_seconds() // 60) if live else None
        until = int((start - now).total_seconds() // 60)
        race = {k: v for k, v in r.items() if k not in ("every_minutes", "offset_minutes", "start_in_hours")}
        race.update(next_start_iso=iso(start), session_end_iso=iso(end), is_live=live, race_minutes=minutes,
                    countdown_label="En cours" if live else countdown(until))
        if left is not None:
            race["minutes_remaining"] = left
        races.append(race)
    races.sort(key=lambda x: x["next_start_iso"])
    return {"available": bool(races), "stale": False, "source": group.get("source", "SimRace Hub"), "races": races}


def h_home_dynamic(s, req):
    now = now_utc()
    schedule = load_data("schedule.json", {})
    with s.store.lock:
        posted = [{"game": h.get("game") or "lmu", "driver": h.get("driver_name") or "", "circuit": h.get("track_name") or "",
                   "category": h.get("vehicle_class") or "", "car": h.get("car_display_name") or h.get("vehicle_name") or "",
                   "lap_ms": int(h.get("lap_time_ms") or 0), "country": h.get("country_code") or "", "created_at": h["created_at"]}
                  for h in s.store.data["hotlaps"] if h.get("valid_lap", True) and int(h.get("lap_time_ms") or 0) > 0]
    laps = [dict(l, lap_ms=int(l.get("lap_ms", 0))) for l in load_data("hotlaps.json", [])] + posted
    records = {}
    for lap in laps:
        key = (lap["game"], lap["circuit"].lower(), lap["category"].lower())
        if key not in records or lap["lap_ms"] < records[key]["lap_ms"]:
            records[key] = lap
    games = {}
    for game in ("lmu", "rf2"):
        mine = [l for l in laps if l["game"] == game]
        latest = sorted(mine, key=lambda l: l["created_at"], reverse=True)[:12]
        best = sorted((r for k, r in records.items() if k[0] == game), key=lambda l: l["created_at"], reverse=True)[:12]
        fmt = lambda l: {"game": game, "driver": l["driver"], "circuit": l["circuit"], "category": l["category"], "car": l["car"],
                         "lap_time": lap_text(l["lap_ms"]), "country": l["country"], "is_record": records.get(
                             (game, l["circuit"].lower(), l["category"].lower())) is l, "created_at": l["created_at"]}
        games[game] = {"latest_chronos": [fmt(l) for l in latest], "records": [fmt(l) for l in best]}
    events = load_data("events.json", {})
    upcoming = [dict(e, start_date=iso(starts_at(e))) for e in events.get("events", []) if starts_at(e) >= now - datetime.timedelta(days=1)]
    return 200, {"generated_at": iso(now),
                 "schedule_tabs": {tab: schedule_group(schedule.get(tab, {}), now) for tab in ("daily", "weekly", "special")},
                 "performance": {"games": games},
                 "events": sorted(upcoming, key=lambda e: e.get("start_date", "")),
                 "awards": events.get("awards", [])}


class Packages:
    """Builds the release zip (TalvaVik.exe + _dorsanex_update_manifest.json) when release.json or the exe changes."""
    lock, cache = threading.Lock(), {}

    @classmethod
    def exe_path(cls):
        env = os.environ.get("PORTAL_UPDATE_EXE", "")
        if env and os.path.isfile(env):
            return env
        found = glob.glob(os.path.join(HERE, "..", "..", "src", "bin", "*", "net48", "TalvaVik.exe"))
        return max(found, key=os.path.getmtime) if found else ""

    @classmethod
    def current(cls):
        release = load_data("release.json", {"version": "v1.16.18"})
        exe = cls.exe_path()
        key = json.dumps(release, sort_keys=True) + exe + str(os.path.getmtime(exe) if exe else 0)
        with cls.lock:
            if cls.cache.get("key") != key:
                version = release.get("version", "v1.16.18")
                name = "TalvaVik_%s_full.zip" % re.sub(r"[^A-Za-z0-9.-]", "", version)
                os.makedirs(os.path.join(STATE, "packages"), exist_ok=True)
                path = os.path.join(STATE, "packages", name)
                with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as z:
                    if exe:
                        z.write(exe, "TalvaVik.exe")
                    else:
                        z.writestr("TalvaVik.exe", b"stand-in package: build src first for a real TalvaVik.exe\n")
                    z.writestr("_dorsanex_update_manifest.json", json.dumps(
                        {"schema": 1, "app": "TalvaVik", "kind": "full", "base_version": "", "target_version": version,
                         "changed_files": ["TalvaVik.exe"], "delete_files": []}))
                with open(path, "rb") as f:
                    blob = f.read()
                cls.cache = {"key": key, "release": release, "name": name, "path": path,
                             "sha256": hashlib.sha256(blob).hexdigest(), "size": len(blob)}
            return cls.cache


def h_latest_release(s, req):
    p = Packages.current()
    r = p["release"]
    url = "https://portal.example/downloads/%s" % p["name"]
    return 200, {"update_schema": 2, "version": r.get("version", ""), "build": r.get("build", ""),
                 "download_url": url, "sha256": r.get("sha256_override") or p["sha256"],
                 "full_download_url": url, "full_sha256": r.get("sha256_override") or p["sha256"], "full_size_bytes": p["size"],
                 "changelog_url": r.get("changelog_url", ""), "mandatory": bool(r.get("mandatory", False)), "notes": r.get("notes", [])}


def h_download(s, req):
    p = Packages.current()
    need(req.match.group("name") == p["name"], 404, {"ok": False, "message": "package inconnu"})
    with open(p["path"], "rb") as f:
        return 200, ("application/zip", f.read())


def h_plugin_info(s, req):
    info = load_data("plugin.json", {})
    path = os.path.join(DATA, info.get("file", "plugin/" + PLUGIN_FILE))
    need(os.path.isfile(path), 404, {"ok": False, "message": "plugin absent"})
    with open(path, "rb") as f:
        digest = hashlib.sha256(f.read()).hexdigest()
    return 200, {"ok": True, "version": info.get("version", ""), "file_name": PLUGIN_FILE, "size_bytes": os.path.getsize(path),
                 "sha256": info.get("sha256") or digest, "download_url": "/downloads/plugin/" + PLUGIN_FILE}


def h_plugin_file(s, req):
    info = load_data("plugin.json", {})
    with open(os.path.join(DATA, info.get("file", "plugin/" + PLUGIN_FILE)), "rb") as f:
        return 200, ("application/octet-stream", f.read())


def bridge_post(kind, topic, throttle=0.0, keyed=None, api_key="required"):
    """Stores a JSON POST of the bridge (hotlaps, race live, telemetry, snapshot...)."""
    def handler(s, req):
        sent = [req.headers.get(h, "") for h in ("X-Hotlap-Api-Key", "X-Bridge-Api-Key", "X-Api-Key") if req.headers.get(h)]
        if api_key == "required" or sent:
            need(sent and all(k == HOTLAPS_API_KEY for k in sent), 401, {"ok": False, "message": "clé API invalide"})
        need(isinstance(req.json, dict), 400, {"ok": False, "message": "JSON objet attendu"})
        item = dict(req.json, id=s.store.new_id(), received_at=iso(), created_at=iso())
        if keyed:
            s.store.put(kind, str(req.json.get(keyed) or req.json.get("user") or "unknown"), item)
        else:
            s.store.append(kind, item)
        s.realtime.push(topic, throttle)
        return 200, {"ok": True, "id": item["id"]}
    return handler


def h_identity_get(s, req):
    name = req.q.get("driver_name", "").strip().lower()
    user = next((u for u in load_data("users.json", []) if name and name == str(u.get("display_name", "")).lower()), None)
    need(user is not None, 404, {"ok": False, "message": "pilote inconnu"})
    return 200, {"ok": True, "driver_name": user.get("display_name"), "team_name": user.get("team_name", ""),
                 "country_code": user.get("country", "")}


def rc_matches(msg, q):
    target = str(msg.get("target", "all")).strip().lower()
    who = {str(q.get(k, "")).strip().lower() for k in ("scope", "bridge_id", "username", "driver", "driver_name", "vehicle_uid")}
    return target in ("", "all", "*") or target in who


def rc_acked(msg, q):
    return any(str(q.get(k, "")).strip().lower() in msg.get("acked_by", []) for k in ("bridge_id", "username") if q.get(k))


def rc_public(msg):
    return {k: msg[k] for k in ("id", "title", "text", "target", "priority", "display_seconds", "created_at")}


def h_rc_pending(s, req):
    need(req.headers.get("X-SRH-Bridge-Key") == BRIDGE_KEY, 403, {"ok": False, "error": "bad_bridge_key"})
    with s.store.lock:
        msgs = [rc_public(m) for m in s.store.data["race_control"] if rc_matches(m, req.q) and not rc_acked(m, req.q)]
    return 200, {"ok": True, "messages": msgs}


def h_rc_latest(s, req):
    need(req.headers.get("X-SRH-Bridge-Key") == BRIDGE_KEY, 403, {"ok": False, "error": "bad_bridge_key"})
    with s.store.lock:
        msgs = [m for m in s.store.data["race_control"] if rc_matches(m, req.q) and not rc_acked(m, req.q)]
    return 200, ({"ok": True, "message": rc_public(msgs[-1])} if msgs else {"ok": False})


def h_rc_ack(s, req):
    need(req.headers.get("X-SRH-Bridge-Key") == BRIDGE_KEY, 403, {"ok": False, "error": "bad_bridge_key"})
    body = req.json or {}
    with s.store.lock:
        for m in s.store.data["race_control"]:
            if str(m["id"]) == str(body.get("id")):
                for k in ("bridge_id", "username"):
                    if body.get(k):
                        m["acked_by"].append(str(body[k]).strip().lower())
                m.setdefault("acks", []).append(body)
                s.store.touch()
                return 200, {"ok": True}
    return 404, {"ok": False, "message": "message inconnu"}


def h_admin_rc(s, req):
    body = req.json or {}
    need(str(body.get("text", "")).strip(), 400, {"ok": False, "message": "text requis"})
    msg = {"id": s.store.new_id(), "title": body.get("title", "Race Control"), "text": body["text"],
           "target": body.get("target", "all"), "priority": body.get("priority", "normal"),
           "display_seconds": int(body.get("display_seconds", 8)), "created_at": iso(), "acked_by": []}
    s.store.append("race_control", msg)
    s.realtime.push("race_control")
    return 200, {"ok": True, "message": rc_public(msg)}


def h_admin_signal(s, req):
    topic = str((req.json or {}).get("topic", "")).strip()
    need(topic, 400, {"ok": False, "message": "topic requis"})
    s.realtime.push(topic)
    return 200, {"ok": True}


def h_admin_store(s, req):
    with s.store.lock:
        kind = req.q.get("kind", "")
        if kind:
            need(kind in s.store.data, 404, {"ok": False})
            return 200, {"ok": True, kind: s.store.data[kind]}
        return 200, {"ok": True, "counts": {k: len(v) for k, v in s.store.data.items() if isinstance(v, (list, dict))},
                     "websocket_clients": len(s.realtime.clients)}


def h_director(s, req):
    body = req.json or {}
    s.store.append("director_requests", dict(body, received_at=iso()))
    cars = [c for c in body.get("standings", []) if not (c.get("in_pits") or c.get("in_garage") or c.get("is_retired"))]
    battles = [c for c in cars if isinstance(c.get("gap_to_ahead"), (int, float)) and c["gap_to_ahead"] > 0]
    if not battles:
        return 200, {"ok": True, "action": "hold", "slot_id": body.get("current_focus_slot", -1), "reason": "no_battle"}
    car = min(battles, key=lambda c: c["gap_to_ahead"])
    slot = car.get("slot_id", -1)
    action = "hold" if slot == body.get("current_focus_slot") else "focus"
    return 200, {"ok": True, "action": action, "slot_id": slot, "reason": "battle %.3fs P%s" % (car["gap_to_ahead"], car.get("position")),
                 "decision_id": "d%d" % s.store.new_id(), "feature": "battle", "event_type": "battle", "camera_type": 4}


def signed(secret, prefix="X-SRH"):
    def wrap(fn):
        def handler(s, req):
            need(check_signature(req.headers, req.body, prefix, secret), 403, {"ok": False, "error": "bad_signature"})
            return fn(s, req)
        return handler
    return wrap


@signed(BRIDGE_SIGNING_SECRET)
def h_rg_register(s, req):
    s.store.append("raceguard_registrations", dict(req.json or {}, received_at=iso()))
    return 200, {"ok": True, "heartbeat_interval_seconds": 10, "message": "registered"}


@signed(BRIDGE_SIGNING_SECRET)
def h_rg_start(s, req):
    body = req.json or {}
    uid = str(body.get("session_uid", "")).strip()
    need(uid, 400, {"ok": False, "error": "session_uid required"})
    s.store.put("raceguard_sessions", uid, dict(body, started_at=iso(), finished=False, heartbeats=0, last_heartbeat=None))
    s.realtime.push("raceguard")
    return 200, {"ok": True, "session_uid": uid, "message": "session started"}


def rg_session(s, req):
    sess = s.store.data["raceguard_sessions"].get(str((req.json or {}).get("session_uid", "")))
    need(sess is not None and not sess.get("finished"), 404, {"ok": False, "error": "unknown_session"})
    return sess


@signed(BRIDGE_SIGNING_SECRET)
def h_rg_heartbeat(s, req):
    with s.store.lock:
        sess = rg_session(s, req)
        sess["heartbeats"] += 1
        sess["last_heartbeat"] = dict(req.json, received_at=iso())
        s.store.touch()
    return 200, {"ok": True, "message": "heartbeat %d" % sess["heartbeats"]}


@signed(BRIDGE_SIGNING_SECRET)
def h_rg_telemetry(s, req):
    with s.store.lock:
        rg_session(s, req)
    s.store.append("raceguard_telemetry", dict(req.json, received_at=iso()))
    return 200, {"ok": True}


@signed(BRIDGE_SIGNING_SECRET)
def h_rg_finish(s, req):
    with s.store.lock:
        sess = rg_session(s, req)
        sess.update(finished=True, finish=dict(req.json, received_at=iso()))
        s.store.touch()
    s.realtime.push("raceguard_stats")
    return 200, {"ok": True, "message": "session finished"}


@signed(RESULTS_SECRET, "X-DORSANEX")
def h_xml_upload(s, req):
    try:
        root = ET.fromstring(req.body)
    except ET.ParseError as e:
        raise Reply(422, {"ok": False, "message": "XML invalide: %s" % e})
    digest = hashlib.sha256(req.body).hexdigest()
    user = req.headers.get("X-DORSANEX-Bridge-Username", "")
    with s.store.lock:
        dup = next((x for x in s.store.data["xml_results"] if x["sha256"] == digest and x["user"] == user), None)
    if dup:
        return 200, {"ok": True, "id": dup["id"], "duplicate": True, "message": "déjà importé"}
    os.makedirs(os.path.join(STATE, "xml"), exist_ok=True)
    with open(os.path.join(STATE, "xml", digest + ".xml"), "wb") as f:
        f.write(req.body)
    find = lambda tag: (root.find(".//" + tag).text or "").strip() if root.find(".//" + tag) is not None else ""
    item = {"id": s.store.new_id(), "user": user, "user_id": req.headers.get("X-DORSANEX-Bridge-User-Id", ""),
            "file": req.headers.get("X-DORSANEX-XML-File", ""), "sha256": digest, "size": len(req.body),
            "track": find("TrackVenue") or find("TrackCourse"), "drivers": len(root.findall(".//Driver")), "received_at": iso()}
    s.store.append("xml_results", item)
    s.realtime.push("results_profile")
    return 200, {"ok": True, "id": item["id"], "duplicate": False, "message": "résultat importé"}


@signed(RESULTS_SECRET, "X-DORSANEX")
def h_rating_result(s, req):
    need(isinstance(req.json, dict), 400, {"ok": False, "message": "JSON objet attendu"})
    item = dict(req.json, id=s.store.new_id(), received_at=iso())
    s.store.append("rating_results", item)
    s.realtime.push("rating_results")
    return 200, {"ok": True, "id": item["id"]}


# ---- live telemetry and shared telemetry laps
FRAMES = {}  # user -> recent /api/telemetry/submit/ frames (memory only), used to verify a published lap


def h_telemetry_submit(s, req):
    status, answer = bridge_post("telemetry", "bridge_live", 2.0, keyed="user")(s, req)
    with s.store.lock:
        frames = FRAMES.setdefault(str(req.json.get("user") or req.json.get("user_id")), [])
        frames.append(req.json)
        del frames[:max(0, len(frames) - 3000)]
    return status, answer


def lap_point(f):
    pct = float(f.get("lap_pct") or 0)
    pct = min(1.0, max(0.0, pct / 100 if pct > 1.5 else pct))
    return {"distance": pct, "time_ms": int(round(float(f.get("elapsed_time_s") or 0) * 1000)), "pos_x": f.get("pos_x"),
            "pos_z": f.get("pos_z"), "speed": f.get("speed_kph"), "throttle": float(f.get("throttle") or 0) * 100,
            "brake": float(f.get("brake") or 0) * 100, "steering": float(f.get("steering") or 0) * 100,
            "rpm": f.get("rpm"), "gear": f.get("gear")}


@signed(BRIDGE_SIGNING_SECRET)
def h_shared_publish(s, req):
    b = req.json or {}
    need(isinstance(b, dict) and int(b.get("lap_time_ms") or 0) > 0, 400, {"ok": False, "message": "lap_time_ms requis"})
    same = lambda l: all(str(l.get(k)) == str(b.get(k)) for k in ("user_id", "session_uid", "pilot_uid", "lap_number", "lap_time_ms"))
    with s.store.lock:
        lap = next((l for l in s.store.data["shared_laps"] if same(l)), None)
        if lap is None:
            frames = [f for f in FRAMES.get(str(b.get("username") or b.get("user_id")), [])
                      if f.get("session_uid") == b.get("session_uid") and f.get("pilot_uid") == b.get("pilot_uid")
                      and str(f.get("lap_number")) == str(b.get("lap_number"))]
            need(len(frames) >= 10, 422, {"ok": False, "message": "Tour non vérifié : télémétrie live insuffisante pour ce tour."})
            lap = s.store.append("shared_laps", dict(b, id=s.store.new_id(), created_at=iso(),
                                                     points=sorted((lap_point(f) for f in frames), key=lambda p: p["distance"])))
            s.realtime.push("shared_lap")
    return 200, {"ok": True, "message": "Tour partagé", "shared_lap_id": lap["id"],
                 "lap_number": lap.get("lap_number"), "lap_time_ms": lap.get("lap_time_ms")}


def shared_laps(s):
    with s.store.lock:
        return load_data("shared_laps.json", []) + list(s.store.data["shared_laps"])


def shared_summary(lap):
    return {k: lap.get(k) for k in ("id", "game", "user_id", "lap_number", "lap_time_ms", "driver_name", "car_name", "car_category",
                                    "circuit_name", "track_temp_c", "created_at")} | {"lap_time": lap_text(lap.get("lap_time_ms"))}


def h_shared_list(s, req):
    q = {k: req.q.get(k, "").strip().lower() for k in ("game", "circuit", "car", "category")}
    fields = {"game": "game", "circuit": "circuit_name", "car": "car_name", "category": "car_category"}
    offset, limit = int(req.q.get("offset", 0) or 0), int(req.q.get("limit", 60) or 60)
    laps = [l for l in shared_laps(s) if all(not v or str(l.get(fields[k], "")).strip().lower() == v for k, v in q.items())]
    laps.sort(key=lambda l: int(l.get("lap_time_ms") or 0))
    return 200, {"ok": True, "count": len(laps), "laps": [shared_summary(l) for l in laps[offset:offset + limit]]}


def h_shared_detail(s, req):
    lap = next((l for l in shared_laps(s) if str(l["id"]) == req.match.group("id")), None)
    need(lap is not None and (not req.q.get("game") or lap.get("game") == req.q.get("game")), 404, {"ok": False, "message": "Tour introuvable"})
    return 200, dict(lap, ok=True, lap_time=lap_text(lap.get("lap_time_ms")))


# ---------------------------------------------------------------- route table: (method, hosts, path regex, handler)
PORTAL, RACE_PORTAL, DRIVER, HUB, RESULTS, EVENTS = ("portal.example", "race-portal.example", "driver-portal.example",
                                                     "simrace-hub.example", "results.example", "events-site.example")
ANY = None
ROUTES = [
    ("POST", (RACE_PORTAL,), r"/api/bridge/login/", h_login),
    ("GET", (PORTAL,), r"/api/bridge/me/", h_me),
    ("GET", (DRIVER,), r"/api/bridge/driver-stats/", h_driver_stats),
    ("GET", (DRIVER,), r"/(?:media|static)/(?P<kind>avatars)/(?P<name>[\w.-]+\.png)", h_image),
    ("GET", (RACE_PORTAL,), r"/(?:static|staticfiles|images|static/images|staticfiles/images)/(?P<kind>marques)/(?P<name>[\w.-]+)", h_image),
    ("GET", (EVENTS,), r"/(?:media|static)/(?P<kind>events)/(?P<name>[\w.-]+\.png)", h_image),
    ("GET", (HUB,), r"/api/home/dynamic/", h_home_dynamic),
    ("GET", (PORTAL,), r"/api/bridge/latest-release/", h_latest_release),
    ("GET", (PORTAL,), r"/downloads/(?P<name>TalvaVik_[\w.-]+\.zip)", h_download),
    ("GET", (PORTAL,), r"/api/bridge/shared-memory-plugin/", h_plugin_info),
    ("GET", (PORTAL,), r"/downloads/plugin/" + re.escape(PLUGIN_FILE), h_plugin_file),
    ("POST", (PORTAL,), r"/hotlaps/api/submit/", bridge_post("hotlaps", "hotlap")),
    ("POST", (PORTAL,), r"/api/race-live/submit/", bridge_post("race_live", "racelive_update", 2.0, keyed="session_uid")),
    ("POST", (PORTAL,), r"/api/telemetry/submit/", h_telemetry_submit),
    ("POST", (PORTAL,), r"/api/lmu-rest/snapshot/submit/", bridge_post("snapshots", "rest_snapshot", 2.0, keyed="session_uid", api_key="optional")),
    ("GET", (PORTAL,), r"/api/racelive/driver-identity/", h_identity_get),
    ("POST", (PORTAL,), r"/api/ai/broadcast-director/next/", h_director),
    ("POST", (PORTAL,), r"/api/telemetry/shared/publish/", h_shared_publish),
    ("GET", (PORTAL,), r"/api/telemetry/shared/laps/", h_shared_list),
    ("GET", (PORTAL,), r"/api/telemetry/shared/laps/(?P<id>\d+)/", h_shared_detail),
    ("GET", (PORTAL,), r"/api/bridge/race-control/messages/pending/", h_rc_pending),
    ("GET", (PORTAL,), r"/api/bridge/race-control/messages/latest/", h_rc_latest),
    ("POST", (PORTAL,), r"/api/bridge/race-control/messages/ack/", h_rc_ack),
    ("POST", (PORTAL,), r"/api/raceguard/register/", h_rg_register),
    ("POST", (PORTAL,), r"/api/raceguard/session/start/", h_rg_start),
    ("POST", (PORTAL,), r"/api/raceguard/heartbeat/", h_rg_heartbeat),
    ("POST", (PORTAL,), r"/api/raceguard/telemetry/", h_rg_telemetry),
    ("POST", (PORTAL,), r"/api/raceguard/session/finish/", h_rg_finish),
    ("POST", (RESULTS,), r"/api/bridge/xml-results/upload/", h_xml_upload),
    ("POST", (RESULTS,), r"/api/bridge/rating/signed-result/", h_rating_result),
    ("POST", ANY, r"/admin/race-control", h_admin_rc),
    ("POST", ANY, r"/admin/signal", h_admin_signal),
    ("GET", ANY, r"/admin/store", h_admin_store),
]


class Request:
    pass


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "TalvaVikPortalStandIn/1.0"

    def setup(self):
        self.request.do_handshake()
        super().setup()

    def log_error(self, fmt, *args):
        if not fmt.startswith("Request timed out"):  # idle keep-alive connections end quietly
            super().log_error(fmt, *args)

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s %s\n" % (iso(), self.headers.get("Host", "-") if hasattr(self, "headers") and self.headers else "-", fmt % args))

    def do_GET(self):
        self.dispatch("GET")

    def do_POST(self):
        self.dispatch("POST")

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            body = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    self.rfile.readline()
                    return body
                body += self.rfile.read(size)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def dispatch(self, method):
        app = self.server.app
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        url = urllib.parse.urlsplit(self.path)
        body = self.read_body() if method != "GET" else b""
        if url.path == "/ws/bridge/realtime/" and host == PORTAL and "websocket" in self.headers.get("Upgrade", "").lower():
            return self.websocket(app)
        req = Request()
        req.host, req.path, req.body, req.headers = host, url.path, body, self.headers
        req.q = {k: v[-1] for k, v in urllib.parse.parse_qs(url.query, keep_blank_values=True).items()}
        try:
            req.json = json.loads(body.decode("utf-8-sig")) if body and "xml" not in self.headers.get("Content-Type", "") else None
        except (ValueError, UnicodeDecodeError):
            req.json = None
        status, answer = 404, {"ok": False, "message": "route inconnue: %s %s%s" % (method, host, url.path)}
        for m, hosts, pattern, fn in ROUTES:
            match = re.fullmatch(pattern, url.path)
            if m == method and match and (hosts is None or host in hosts):
                req.match = match
                try:
                    status, answer = fn(app, req)
                except Reply as r:
                    status, answer = r.status, r.body
                except Exception as e:  # a fault of the stand-in answers 500 with its reason
                    status, answer = 500, {"ok": False, "message": "%s: %s" % (type(e).__name__, e)}
                break
        ctype, payload = answer if isinstance(answer, tuple) else ("application/json; charset=utf-8", json.dumps(answer, ensure_ascii=False).encode())
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def websocket(self, app):
        key = self.headers.get("Sec-WebSocket-Key", "")
        accept = base64.b64encode(hashlib.sha1((key + WS_GUID).encode()).digest()).decode()
        self.send_response(101, "Switching Protocols")
        self.send_header("Upgrade", "websocket")
        self.send_header("Connection", "Upgrade")
        self.send_header("Sec-WebSocket-Accept", accept)
        self.end_headers()
        self.wfile.flush()
        self.close_connection = True
        app.realtime.serve(self.connection)


class TlsServer(ThreadingHTTPServer):
    """TLS handshake in the connection's own thread, so one slow client does not stall the others."""
    daemon_threads = True

    def get_request(self):
        sock, addr = self.socket.accept()
        sock.settimeout(60)
        return self.ctx.wrap_socket(sock, server_side=True, do_handshake_on_connect=False), addr

    def handle_error(self, request, client_address):
        error = sys.exc_info()[1]
        if isinstance(error, (ssl.SSLError, ConnectionError, TimeoutError)):  # a client that left mid-handshake
            sys.stderr.write("%s connection %s: %s\n" % (iso(), client_address[0], type(error).__name__))
        else:
            super().handle_error(request, client_address)


class App:
    def __init__(self):
        os.makedirs(STATE, exist_ok=True)
        self.store = Store(os.path.join(STATE, "store.json"))
        self.realtime = Realtime()
        threading.Thread(target=self.watch_data, daemon=True).start()

    def watch_data(self):
        """Announces edits of the data files: schedule/hotlaps → dashboard, events → event, users → profile."""
        topics = {"schedule.json": "schedule", "hotlaps.json": "hotlap", "events.json": "event", "users.json": "profile_stats",
                  "release.json": "release", "plugin.json": "plugin"}
        seen = {}
        while True:
            for name, topic in topics.items():
                try:
                    m = os.path.getmtime(os.path.join(DATA, name))
                except OSError:
                    continue
                if name in seen and seen[name] != m:
                    self.realtime.push(topic)
                seen[name] = m
            time.sleep(1)


def main():
    global STARTED
    STARTED = now_utc().replace(minute=0, second=0, microsecond=0)
    ap = argparse.ArgumentParser()
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=443)
    ap.add_argument("--cert", default=os.path.join(STATE, "certs", "server.crt"))
    ap.add_argument("--key", default=os.path.join(STATE, "certs", "server.key"))
    args = ap.parse_args()
    httpd = TlsServer((args.host, args.port), Handler)
    httpd.app = App()
    httpd.ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    httpd.ctx.load_cert_chain(args.cert, args.key)
    print("%s portal stand-in on https://%s:%d" % (iso(), args.host, args.port), flush=True)
    httpd.serve_forever()


if __name__ == "__main__":
    main()
