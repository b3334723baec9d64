# Stand-in for the factory's shopfloor server, which can't be had here: the routes Torrenex posts to,
# with one work order and its product from shopfloor.json, and cartons of two gifts kept in memory.
import json
import os
from http.server import BaseHTTPRequestHandler, HTTPServer

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "shopfloor.json")) as f:
    WORK_ORDER = json.load(f)
CARTON_SIZE = 2
cartons = {}  # carton serial -> its gifts
open_carton = {}  # work order -> serial of its open carton


def product_info(body):
    if body.get("data_type") != "GET_PRODUCT_INFO":
        return 400, {"error": "unknown data_type"}
    return 200, {"data": WORK_ORDER}


def carton_open_by_wo(body):
    wo = body.get("wo")
    if wo not in open_carton:
        serial = "CT%s%04d" % (wo, len(cartons) + 1)
        cartons[serial] = []
        open_carton[wo] = serial
    serial = open_carton[wo]
    return 200, {"data": {"cartonSn": serial, "giftSn": cartons[serial]}}


def input_gift(body):
    wo, serial = body.get("wo"), body.get("cartonSn")
    if open_carton.get(wo) != serial:
        return 400, {"error": "carton is not open"}
    cartons[serial].append(body.get("giftSn"))
    if len(cartons[serial]) >= CARTON_SIZE:
        del open_carton[wo]
    return 200, {"data": {"cartonSn": serial, "giftSn": cartons[serial]}}


ROUTES = {
    "/shopfloor/api/sendrecvdatasfc/": product_info,
    "/shopfloor/carton/getCartonOpenByWO/": carton_open_by_wo,
    "/shopfloor/carton/inputGiftToCarton/": input_gift,
}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        route = ROUTES.get(self.path)
        if route is None:
            status, reply = 404, {"error": "not found"}
        else:
            try:
                body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
                status, reply = route(body)
            except ValueError:
                status, reply = 400, {"error": "body is not JSON"}
        data = json.dumps(reply).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", 5080), Handler).serve_forever()
