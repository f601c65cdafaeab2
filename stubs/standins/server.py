#!/usr/bin/env python3
"""Stand-in servers for the hosted services the program calls and that can't be reached here.

- A language-model API (chat completions of the OpenRouter kind) at /api/v1/chat/completions: it
  answers with workflow DSL built from the description it was sent, one state per step, chained in
  order, with token counts taken from the text. It is not a model.

Listens on 127.0.0.1 only: python3 server.py [port] (default 8787).
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def words(text):
    return len(re.findall(r"\S+", text))


def dsl_for(description):
    """One state per step of the description (steps split at sentences, commas and 'then')."""
    steps = [s.strip() for s in re.split(r"\bthen\b|[.;,\n]", description, flags=re.I) if s.strip()]
    names = []
    for step in steps or ["start"]:
        name = "_".join(re.findall(r"[a-z0-9]+", step.lower())[:4]) or "step"
        while name in names:
            name += "_again"
        names.append(name)
    title = "".join(w.capitalize() for w in re.findall(r"[a-z0-9]+", description.lower())[:3]) or "Generated"
    lines = [f"WORKFLOW {title} {{", f"    INITIAL_STATE: {names[0]}", f"    FINAL_STATES: [{names[-1]}]"]
    for name in names:
        lines += [f"    STATE {name} {{", "        ON_ENTER {", f"            EXECUTE {name}_job", "        }", "    }"]
    for current, following in zip(names, names[1:]):
        lines += [f"    TRANSITION {current} -> {following}", f"        ON {current}_done",
                  f"    EVENT {current}_done {{ INTERNAL }}"]
    for name in names:
        lines += [f"    JOB {name}_job {{", f"        TYPE 'Generated.{name}'", "        PRIORITY normal", "    }"]
    lines.append("}")
    return "\n".join(lines)


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode()
        data = b""
        while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data.decode()

    def do_POST(self):
        if self.path.rstrip("/") == "/api/v1/chat/completions":
            request = json.loads(self.body())
            messages = request.get("messages", [])
            description = next((m["content"] for m in reversed(messages) if m.get("role") == "user"), "")
            dsl = dsl_for(description)
            prompt_tokens = sum(words(m.get("content", "")) for m in messages)
            self.reply(200, {
                "id": "chatcmpl-standin", "object": "chat.completion", "model": request.get("model"),
                "choices": [{"index": 0, "message": {"role": "assistant", "content": dsl}, "finish_reason": "stop"}],
                "usage": {"prompt_tokens": prompt_tokens, "completion_tokens": words(dsl),
                          "total_tokens": prompt_tokens + words(dsl)},
            })
        else:
            self.reply(404, {"error": {"message": f"no such path {self.path}"}})

    def log_message(self, format, *args):
        sys.stderr.write("standin: " + (format % args) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8787
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
