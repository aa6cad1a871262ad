#!/usr/bin/env python3
"""Stand-in for the web portal's api.php, not part of this project: queues each FILE as a job for
the agent and keeps what it relays. python3 stubs/portal.py PORT TOKEN [--encoding NAME] FILE..."""
import argparse
import base64
import json
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

parser = argparse.ArgumentParser()
parser.add_argument("port", type=int)
parser.add_argument("token")
parser.add_argument("--encoding", default="Auto")
parser.add_argument("files", nargs="+")
args = parser.parse_args()
jobs = {}
for number, name in enumerate(args.files, 1):
    with open(name, "rb") as f:
        jobs[number] = {"id": number, "encoding": args.encoding, "script": base64.b64encode(f.read()).decode(),
                        "state": "queued", "cancel": False, "output": "", "grid_events": [], "sequences": []}
lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, code, value):
        body = json.dumps(value).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def handle_one(self, post):
        query = {k: v[0] for k, v in parse_qs(urlparse(self.path).query).items()}
        data = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or "{}") if post else {}
        if self.headers.get("Authorization") != "Bearer " + args.token:
            return self.answer(401, {"error": "unauthorized"})
        action = query.get("action")
        with lock:
            job = jobs.get(int(data.get("job_id", query.get("job_id", 0))))
            if post and action == "agent_claim":
                job = next((j for j in jobs.values() if j["state"] == "queued"), None)
                if job:
                    job["state"] = "claimed"
                return self.answer(200, {"job": job and {k: job[k] for k in ("id", "encoding", "script")}})
            if not job:
                return self.answer(404, {"error": "no such job"})
            if post and action == "agent_update":
                # The agent retries with the same sequence: an update is applied once.
                if data["sequence"] not in job["sequences"]:
                    job["sequences"].append(data["sequence"])
                    job["output"] += data["output"]
                    job["grid_events"] += data["grid_events"]
                    job["state"] = data["state"]
                    print(f"[job {job['id']} · {data['sequence']} · {data['state']}] {data['output']}", end="\n", flush=True)
                return self.answer(200, {"cancel": job["cancel"]})
            if post and action == "cancel":
                job["cancel"] = True
                return self.answer(200, {"cancel": True})
            if not post and action == "job":
                return self.answer(200, {k: job[k] for k in ("id", "state", "output", "grid_events")})
        self.answer(400, {"error": "unknown action"})

    def do_GET(self):
        self.handle_one(False)

    def do_POST(self):
        self.handle_one(True)

    def log_message(self, *_):
        pass


server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print(f"Portal stand-in on http://127.0.0.1:{args.port}/ with {len(jobs)} job(s).", flush=True)
server.serve_forever()
