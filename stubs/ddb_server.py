# Stand-in for the driver database's XML-RPC server: serves the four ddb_api methods from a JSON file.
# Usage: python3 stubs/ddb_server.py DATA.json [PORT]  (listens on 127.0.0.1, port 8765 by default)
# DATA.json: {"drivers": {device id: [{"rating", "link", "url", "note", "driver": {name, vendor, provider, version, date}}]},
#             "quality": int, "settings": string}
import json, sys
from xmlrpc.client import Fault
from xmlrpc.server import SimpleXMLRPCServer

data = json.load(open(sys.argv[1]))


def drivers(dev):
    if dev.get("id") not in data["drivers"]:
        raise Fault(1, "unknown device: %s" % dev.get("id"))
    return sorted(data["drivers"][dev["id"]], key=lambda d: d["rating"], reverse=True)


def get_alt_driver(client_key, dev, link):
    alts = [d for d in drivers(dev) if d["link"] != link]
    if not alts:
        raise Fault(2, "no other driver for device: %s" % dev["id"])
    return alts[0]


server = SimpleXMLRPCServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 8765), logRequests=False)
server.register_function(lambda client_key, dev: drivers(dev)[0], "ddb_api.get_best_driver")
server.register_function(get_alt_driver, "ddb_api.get_alt_driver")
server.register_function(lambda client_key: data["quality"], "ddb_api.get_current_quality")
server.register_function(lambda client_key, dev: data["settings"], "ddb_api.get_report_new_settings")
server.serve_forever()
