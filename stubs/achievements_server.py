#!/usr/bin/env python3
"""Stand-in for the RetroAchievements web API (dorequest.php), for tests and local runs only.

Answers the form POSTs that RetroAchievementsClient makes: r=login2 (password or token), r=gameid,
r=patch and r=unlocks (h=0 or h=1). Every reply is computed from the request and from a data file of
accounts, games (hashes and achievements) and unlocks: achievements_data.json beside this script
unless another path is given.

    python3 achievements_server.py PORT [DATA.json]

Binds 127.0.0.1 only. PORT 0 picks a free port. The first line printed is the endpoint URL to point
the launcher at (the game's RaEndpoint setting).
"""
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path
from urllib.parse import parse_qs

DATA = json.loads(Path(sys.argv[2] if len(sys.argv) > 2 else Path(__file__).with_name("achievements_data.json")).read_text())


class Refused(Exception):
    def __init__(self, status, code, error):
        super().__init__(error)
        self.status, self.code, self.error = status, code, error


def account(form):
    """The account named by u (any case), checked against its password p or its token t."""
    name = form.get("u", "")
    found = next((a for a in DATA["accounts"] if a["user"].lower() == name.lower()), None)
    if "p" in form:
        if found is None or found["password"] != form["p"]:
            raise Refused(401, "invalid_credentials", "Invalid user/password combination. Please try again.")
    elif found is None or found["token"] != form.get("t"):
        raise Refused(401, "invalid_credentials", "Invalid user/token combination.")
    return found


def game(form):
    gid = int(form.get("g", "0"))
    found = next((g for g in DATA["games"] if g["id"] == gid), None)
    if found is None:
        raise Refused(404, "not_found", f"Unknown game {gid}.")
    return found


def unlocked(user, gid, hardcore):
    """A hardcore unlock also counts as a softcore one, so h=0 lists both kinds."""
    return sorted({u["achievement"] for u in DATA["unlocks"]
                   if u["user"] == user and u["game"] == gid and (u["hardcore"] or not hardcore)})


def login2(form):
    found = account(form)
    points = {a["id"]: a["points"] for g in DATA["games"] for a in g["achievements"]}
    mine = [u for u in DATA["unlocks"] if u["user"] == found["user"]]
    return {"User": found["user"], "Token": found["token"],
            "Score": sum(points[u["achievement"]] for u in mine if u["hardcore"]),
            "SoftcoreScore": sum(points[u["achievement"]] for u in mine if not u["hardcore"])}


def gameid(form):
    hash = form.get("m", "").lower()
    return {"GameID": next((g["id"] for g in DATA["games"] if hash in g["hashes"]), 0)}


def patch(form):
    account(form)
    found = game(form)
    return {"PatchData": {"ID": found["id"], "Title": found["title"], "Achievements": [
        {"ID": a["id"], "Title": a["title"], "Description": a["description"], "Points": a["points"],
         "BadgeName": a["badge"], "Flags": 3 if a["official"] else 5} for a in found["achievements"]]}}


def unlocks(form):
    found, gid, hardcore = account(form), game(form)["id"], form.get("h") == "1"
    return {"GameID": gid, "HardcoreMode": hardcore, "UserUnlocks": unlocked(found["user"], gid, hardcore)}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0"))).decode()
        form = {key: values[0] for key, values in parse_qs(body, keep_blank_values=True).items()}
        request = {"login2": login2, "gameid": gameid, "patch": patch, "unlocks": unlocks}.get(form.get("r", ""))
        try:
            if request is None:
                raise Refused(400, "invalid_parameter", f"Unknown request '{form.get('r', '')}'.")
            status, reply = 200, {"Success": True, **request(form)}
        except Refused as refused:
            status, reply = refused.status, {"Success": False, "Status": refused.status,
                                             "Code": refused.code, "Error": refused.error}
        data = json.dumps(reply).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print(f"http://127.0.0.1:{server.server_address[1]}/dorequest.php", flush=True)
    server.serve_forever()
