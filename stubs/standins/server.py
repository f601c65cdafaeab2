#!/usr/bin/env python3
"""Stand-in servers for the hosted services the program calls and that can't be reached here.

- A language-model API (chat completions of the OpenRouter kind) at /api/v1/chat/completions: it
  answers with workflow DSL built from the description it was sent, one state per step, chained in
  order, with token counts taken from the text. It is not a model.
- Stripe's API at /v1/... for the calls the billing service makes (customers, subscriptions,
  checkout sessions, invoices, payment intents, products and prices): it keeps what it is sent in
  memory and answers with it. Nothing is ever charged: payments stay unpaid.

Listens on 127.0.0.1 only: python3 server.py [port] (default 8787).
"""
import json
import re
import secrets
import sys
import time
import urllib.parse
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


STRIPE_KINDS = {"customers": ("cus", "customer"), "subscriptions": ("sub", "subscription"),
                "checkout/sessions": ("cs", "checkout.session"), "invoices": ("in", "invoice"),
                "payment_intents": ("pi", "payment_intent"), "products": ("prod", "product"), "prices": ("price", "price")}
STRIPE_STORE = {}


def stripe_form(text):
    """Stripe's form encoding (items[0][price]=x, metadata[k]=v) into nested dicts and lists."""
    def listify(node):
        if not isinstance(node, dict):
            return node
        node = {k: listify(v) for k, v in node.items()}
        return [node[k] for k in sorted(node, key=int)] if node and all(k.isdigit() for k in node) else node

    root = {}
    for key, value in urllib.parse.parse_qsl(text, keep_blank_values=True):
        parts = re.findall(r"[^\[\]]+", key)
        node = root
        for part in parts[:-1]:
            node = node.setdefault(part, {})
        node[parts[-1]] = value
    return listify(root)


def stripe_list(url, data):
    return {"object": "list", "url": url, "has_more": False, "data": data}


def stripe_item(item):
    price = STRIPE_STORE.get(item.get("price"), {"id": item.get("price"), "object": "price"})
    return {"id": "si_" + secrets.token_hex(8), "object": "subscription_item", "price": price,
            "quantity": int(item.get("quantity", 1))}


def stripe_create(kind, params):
    prefix, name = STRIPE_KINDS[kind]
    made = {"id": f"{prefix}_{secrets.token_hex(8)}", "object": name, "created": int(time.time()), "livemode": False, "metadata": {}}
    made.update({k: v for k, v in params.items() if k not in ("items", "line_items", "subscription_data")})
    if kind == "subscriptions":
        made.update(status="incomplete", cancel_at_period_end=False, items=stripe_list("/v1/subscription_items", [stripe_item(i) for i in params.get("items", [])]))
    elif kind == "checkout/sessions":
        made.update(status="open", payment_status="unpaid", url=f"http://127.0.0.1/checkout/{made['id']}")
    elif kind == "invoices":
        made.update(status="draft", paid=False, amount_due=0)
    elif kind == "payment_intents":
        made.update(amount=int(params.get("amount", 0)), status="requires_payment_method",
                    client_secret=f"{made['id']}_secret_{secrets.token_hex(8)}")
    elif kind in ("products", "prices"):
        made["active"] = params.get("active", "true") != "false"
        if kind == "prices":
            made.update(unit_amount=int(params.get("unit_amount", 0)), type="recurring" if "recurring" in params else "one_time")
    STRIPE_STORE[made["id"]] = made
    return made


def stripe_call(method, path, params):
    """Returns (status, body) for one Stripe API call."""
    match = re.fullmatch(r"/v1/(customers|subscriptions|checkout/sessions|invoices|payment_intents|products|prices)"
                         r"(?:/(\w+))?(/finalize)?", path)
    if not match:
        return 404, {"error": {"type": "invalid_request_error", "message": f"Unrecognized request URL ({path})"}}
    kind, object_id, finalize = match.groups()
    if object_id is None:
        if method == "POST":
            return 200, stripe_create(kind, params)
        found = [o for o in STRIPE_STORE.values() if o["object"] == STRIPE_KINDS[kind][1]
                 and all(str(o.get(k)).lower() == str(v).lower() for k, v in params.items() if k in ("active", "product", "type", "customer"))]
        return 200, stripe_list(path, found[:int(params.get("limit", 100))])
    current = STRIPE_STORE.get(object_id)
    if current is None or current["object"] != STRIPE_KINDS[kind][1]:
        return 404, {"error": {"type": "invalid_request_error", "message": f"No such {kind}: '{object_id}'"}}
    if method == "DELETE" and kind == "subscriptions":
        current.update(status="canceled", canceled_at=int(time.time()))
    elif finalize and kind == "invoices":
        if current["status"] != "draft":
            return 400, {"error": {"type": "invalid_request_error", "message": "This invoice is already finalized"}}
        current.update(status="open")
    elif method == "POST":
        for item in params.get("items", []):
            known = next((i for i in current.get("items", {}).get("data", []) if i["id"] == item.get("id")), None)
            if known is None:
                return 400, {"error": {"type": "invalid_request_error", "message": f"No such subscription item: '{item.get('id')}'"}}
            known["price"] = stripe_item(item)["price"]
        current.update({k: v for k, v in params.items() if k not in ("items", "proration_behavior")})
        if "cancel_at_period_end" in params:
            current["cancel_at_period_end"] = params["cancel_at_period_end"] == "true"
    return 200, current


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

    def stripe(self, method):
        if not self.headers.get("Authorization", "").startswith("Bearer "):
            return self.reply(401, {"error": {"type": "invalid_request_error", "message": "You did not provide an API key."}})
        url = urllib.parse.urlsplit(self.path)
        params = stripe_form(url.query if method != "POST" else self.body())
        self.reply(*stripe_call(method, url.path, params))

    def do_GET(self):
        self.stripe("GET")

    def do_DELETE(self):
        self.stripe("DELETE")

    def do_POST(self):
        if self.path.startswith("/v1/"):
            self.stripe("POST")
        elif self.path.rstrip("/") == "/api/v1/chat/completions":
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
