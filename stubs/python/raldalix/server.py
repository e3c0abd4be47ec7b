"""Stand-in for the editing engine: answers JSON request lines on stdin with JSON lines on stdout."""
import json
import os
import sys


def serve():
    print(json.dumps({"ready": True, "pid": os.getpid()}), flush=True)
    for line in sys.stdin:
        request = json.loads(line)
        cmd = request.get("cmd")
        if cmd == "quit":
            return
        if cmd == "ping":
            reply = {"id": request.get("id"), "ok": True, "pid": os.getpid()}
        else:
            reply = {"id": request.get("id"), "ok": False, "error": f"unsupported command: {cmd}", "code": "unsupported"}
        print(json.dumps(reply), flush=True)
