# Live connector loaded into a running 3ds Max by "Connect Console3D.ms". Every second it writes
# Live/status.json (session and time) and answers Live/requests/<id>.json with Live/results/<id>.json
# ({"ok": true, "data": ...} or {"ok": false, "error": ...}). A pending preview is kept in
# Live/transaction.json with its recovery checkpoint.
import glob, json, os, runpy, time, traceback, uuid, zlib
from pymxs import runtime as rt
try:
    from PySide6.QtCore import QTimer
except ImportError:
    from PySide2.QtCore import QTimer

MM = {"inches": 25.4, "feet": 304.8, "miles": 1609344.0, "millimeters": 1.0, "centimeters": 10.0, "meters": 1000.0, "kilometers": 1000000.0}
_bridge = None


def _write(path, value):
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(value, f, indent=2)
    os.replace(path + ".tmp", path)


def _read(path):
    with open(path, encoding="utf-8-sig") as f:
        return json.load(f)


def _prop(node, key):
    value = rt.getUserProp(node, key)
    return "" if value is None else str(value)


def _unit():
    return str(rt.units.SystemType).lstrip("#").lower()


def _file():
    return os.path.join(str(rt.maxFilePath), str(rt.maxFileName))


def _save(path, current=False):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    if not rt.saveMaxFile(path, useNewFile=current, quiet=True):
        raise RuntimeError("3ds Max could not save " + path)


def _load(path):
    if not rt.loadMaxFile(path, useFileUnits=True, quiet=True):
        raise RuntimeError("3ds Max could not open " + path)


class Bridge:
    def __init__(self, config):
        self.cfg = _read(config)
        self.root, self.session, self.live = self.cfg["root"], self.cfg["session"], os.path.dirname(config)
        for folder in ("requests", "results", "checkpoints"):
            os.makedirs(os.path.join(self.live, folder), exist_ok=True)
        self.tx_path = os.path.join(self.live, "transaction.json")
        saved = _read(self.tx_path) if os.path.exists(self.tx_path) else {}
        self.transaction = saved if saved.get("status") in ("preview", "building") else None
        self.bumps, self.busy = 0, False
        self.timer = QTimer()
        self.timer.timeout.connect(self.tick)
        self.timer.start(1000)
        self.beat()

    def beat(self):
        _write(os.path.join(self.live, "status.json"), {"session": self.session, "time": time.time(), "file": _file(), "pending": bool(self.transaction)})

    def tick(self):
        if self.busy:
            return
        self.busy = True
        try:
            self.beat()
            for request in sorted(glob.glob(os.path.join(self.live, "requests", "*.json"))):
                self.handle(request)
                self.beat()
        except Exception:
            traceback.print_exc()
        finally:
            self.busy = False

    def handle(self, request):
        try:
            data = _read(request)
            if data.get("session") != self.session:
                raise RuntimeError("The request belongs to another connection. Reconnect Max.")
            if os.path.exists(request + ".cancel"):
                raise RuntimeError("Cancelled before Max started it.")
            action = getattr(self, "do_" + str(data.get("action")), None)
            if action is None:
                raise RuntimeError("Unknown action: " + str(data.get("action")))
            reply = {"ok": True, "data": action(data, request)}
        except Exception as e:
            traceback.print_exc()
            reply = {"ok": False, "error": str(e) or type(e).__name__}
        _write(os.path.join(self.live, "results", os.path.basename(request)), reply)
        for path in (request, request + ".cancel"):
            if os.path.exists(path):
                os.remove(path)

    def path(self, relative):
        return os.path.normpath(os.path.join(self.root, relative))

    def revision(self):
        return zlib.crc32(_file().lower().encode("utf-8")) * 1000 + self.bumps

    def record(self, transaction, status):
        transaction = dict(transaction, status=status, time=time.time())
        self.transaction = transaction if status in ("preview", "building") else None
        _write(self.tx_path, transaction)

    def pending(self, run):
        if not self.transaction:
            raise RuntimeError("No live preview is pending.")
        if run and os.path.normcase(self.transaction["run"]) != os.path.normcase(run):
            raise RuntimeError("The pending preview belongs to " + self.transaction["run"] + ".")
        return self.transaction

    def revert(self, transaction):
        if not rt.fetchMaxFile(quiet=True):
            _load(self.path(transaction["checkpoint"]))

    def describe(self, node, mm):
        item = {"id": _prop(node, "elvitia_id"), "name": str(node.name), "logicalId": _prop(node, "elvitia_logical")}
        try:
            if not item["id"]:
                item["id"] = "n_" + uuid.uuid4().hex
                rt.setUserProp(node, "elvitia_id", item["id"])
            lo, hi = node.min, node.max
            item.update({"label": _prop(node, "elvitia_label"), "room": _prop(node, "elvitia_room"), "class": str(rt.classOf(node)),
                         "parent": str(node.parent.name) if node.parent else "", "group": bool(rt.isGroupHead(node)),
                         "hidden": bool(node.isHidden), "material": str(node.material.name) if node.material else "",
                         "min": [lo.x * mm, lo.y * mm, lo.z * mm], "max": [hi.x * mm, hi.y * mm, hi.z * mm]})
        except Exception as e:
            item["inspectionError"] = str(e) or type(e).__name__
        return item

    def do_index(self, data, request):
        mm = MM.get(_unit(), 1.0) * rt.units.SystemScale
        selected = set(n.handle for n in rt.selection)
        objects, selection = [], []
        for node in rt.objects:
            item = self.describe(node, mm)
            objects.append(item)
            if node.handle in selected:
                selection.append(item["id"])
        return {"revision": self.revision(), "unitSystem": _unit(), "systemScale": rt.units.SystemScale, "lengthUnit": "mm",
                "file": _file(), "selection": selection, "objects": objects}

    def do_preview(self, data, request):
        if self.transaction:
            raise RuntimeError("Apply or discard the pending preview first.")
        if data.get("revision") not in (None, 0, self.revision()):
            raise RuntimeError("The Max scene changed since it was read. Click Use Max selection again.")
        run = self.path(data["run"])
        checkpoint = os.path.join(self.live, "checkpoints", time.strftime("%Y%m%d%H%M%S") + uuid.uuid4().hex[:6] + ".max")
        _save(checkpoint)
        rt.holdMaxFile()
        transaction = {"run": data["run"], "checkpoint": os.path.relpath(checkpoint, self.root), "fingerprint": data.get("fingerprint"), "file": _file()}
        self.record(transaction, "building")
        result = os.path.join(run, "result.json")
        try:
            if os.path.exists(result):
                os.remove(result)
            runpy.run_path(os.path.join(run, "build_scene.py"), init_globals={"LIVE": True}, run_name="elvitia_build")
            outcome = _read(result)
            if not outcome.get("ok"):
                raise RuntimeError(outcome.get("error") or "The preview build failed.")
            if os.path.exists(request + ".cancel"):
                raise RuntimeError("Preview cancelled.")
        except Exception:
            self.revert(transaction)
            self.record(transaction, "failed")
            raise
        self.record(transaction, "preview")
        return {"run": data["run"], "checkpoint": transaction["checkpoint"]}

    def do_commit(self, data, request):
        transaction = self.pending(data.get("run"))
        model = os.path.join(self.path(transaction["run"]), "model.max")
        _save(model)
        self.record(transaction, "applied")
        return {"model": os.path.relpath(model, self.root)}

    def do_discard(self, data, request):
        transaction = self.pending(data.get("run"))
        self.revert(transaction)
        self.record(transaction, "discarded")
        return {"run": transaction["run"]}

    def do_restore(self, data, request):
        if self.transaction:
            raise RuntimeError("Apply or discard the pending preview first.")
        checkpoint = self.path(data["checkpoint"])
        if not os.path.exists(checkpoint):
            raise RuntimeError("Checkpoint is missing: " + data["checkpoint"])
        _save(self.path(data["safety"]))
        _load(checkpoint)
        _save(self.path("3D/Working/model.max"), True)
        self.bumps += 1
        return {"restored": data["checkpoint"], "revision": self.revision()}

    def do_room(self, data, request):
        nodes = list(rt.selection)
        if not nodes:
            raise RuntimeError("Select the objects in Max first.")
        for node in nodes:
            rt.setUserProp(node, "elvitia_room", data["room"])
        return {"room": data["room"], "count": len(nodes)}


def connect(config):
    global _bridge
    if _bridge:
        _bridge.timer.stop()
    _bridge = Bridge(config)
    print("Console3D live connector running for " + _bridge.root)
    return _bridge
