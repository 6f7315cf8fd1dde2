# Builds scene.json into 3ds Max. Batch (3dsmaxbatch): opens the previous model or a new scene, saves
# model.max. Live (run by live_bridge.py with LIVE=True): edits the open scene and saves nothing.
# Either way it renders one view-NN.png per camera and writes result.json beside the job.
import json, os, traceback
from pymxs import runtime as rt

JOB_PATH = None # substituted for batch execution
LIVE = globals().get("LIVE", False)
MM = {"inches": 25.4, "feet": 304.8, "miles": 1609344.0, "millimeters": 1.0, "centimeters": 10.0, "meters": 1000.0, "kilometers": 1000000.0}
UNITS = {"Millimeters": "millimeters", "Centimeters": "centimeters", "Meters": "meters", "Inches": "inches", "Feet / Inches": "inches", "Feet": "feet"}
AXES = ((1, 0, 0), (0, 1, 0), (0, 0, 1))


def write(path, value):
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(value, f, indent=2)
    os.replace(path + ".tmp", path)


def read(path):
    with open(path, encoding="utf-8-sig") as f:
        return json.load(f)


def prop(node, key):
    value = rt.getUserProp(node, key)
    return "" if value is None else str(value)


class Builder:
    def __init__(self, job):
        self.job, self.scene, self.assets = job, read(job["scene"]), job.get("assets") or {}
        if not LIVE:
            if job.get("previous"):
                if not rt.loadMaxFile(job["previous"], useFileUnits=True, quiet=True):
                    raise RuntimeError("3ds Max could not open the previous model.")
            else:
                rt.resetMaxFile(rt.Name("noPrompt"))
                rt.units.SystemType = rt.Name(UNITS.get(job.get("outputUnits"), "millimeters"))
                rt.units.SystemScale = 1
        self.k = 1.0 / (MM.get(str(rt.units.SystemType).lstrip("#").lower(), 1.0) * rt.units.SystemScale)
        for folder in list(job.get("assetSourceDirectories") or []) + [job.get("importRoot") or ""]:
            if folder and os.path.isdir(folder):
                rt.mapPaths.add(folder)

    def point(self, v):
        return rt.Point3(*[x * self.k for x in v])

    def tag(self, node, o):
        rt.setUserProp(node, "elvitia_logical", o["id"])
        rt.setUserProp(node, "elvitia_label", o.get("label", ""))
        source = (self.job.get("provenance") or {}).get(o.get("assetId", ""))
        if source:
            rt.setUserProp(node, "elvitia_source", source)

    def material(self, o):
        m = rt.StandardMaterial(name="AAI_" + o["id"], diffuse=rt.Color(*o["color"]), opacity=100.0 * o.get("opacity", 1))
        if o.get("textureId"):
            path = self.assets.get(o["textureId"])
            if not path:
                raise RuntimeError("Texture " + o["textureId"] + " is not in the project library.")
            m.diffuseMap = rt.Bitmaptexture(filename=path)
            m.showInViewport = True
        return m

    def primitive(self, o):
        s = [x * self.k for x in o["size"]]
        if o["kind"] == "box":
            n = rt.Box(width=s[0], length=s[1], height=s[2])
        elif o["kind"] == "cylinder":
            n = rt.Cylinder(radius=s[0] / 2, height=s[2], sides=32)
            n.scale = rt.Point3(1, s[1] / s[0], 1)
        else:
            n = rt.Sphere(radius=1, segs=32, baseToPivot=True)
            n.scale = rt.Point3(s[0] / 2, s[1] / 2, s[2] / 2)
        n.material = self.material(o)
        if o.get("textureId"):
            size = 1000.0 * o.get("textureScale", 1) * self.k
            rt.addModifier(n, rt.Uvwmap(maptype=4, length=size, width=size, height=size))
        self.tag(n, o)
        return n

    def asset(self, o):
        path = self.assets.get(o["assetId"])
        if not path:
            raise RuntimeError("Model " + o["assetId"] + " is not in the project library.")
        before = set(n.handle for n in rt.objects)
        names = o.get("assetNodes") or []
        flags = [rt.Name("autoRenameDups"), rt.Name("useSceneMtlDups")]
        ok = rt.mergeMAXFile(path, names, *flags, quiet=True) if names else rt.mergeMAXFile(path, *flags, quiet=True)
        merged = [n for n in rt.objects if n.handle not in before]
        if not ok or not merged:
            raise RuntimeError("No objects were merged from " + os.path.basename(path))
        for n in merged:
            self.tag(n, o)
        head = rt.group(merged, name="AAI_" + o["id"])
        self.tag(head, o)
        lo, hi = head.min, head.max
        head.pivot = rt.Point3((lo.x + hi.x) / 2, (lo.y + hi.y) / 2, lo.z)
        head.position = rt.Point3(0, 0, 0)
        s = [x * self.k for x in o["size"]]
        d = [max(hi.x - lo.x, 1e-6), max(hi.y - lo.y, 1e-6), max(hi.z - lo.z, 1e-6)]
        head.scale = rt.Point3((-1 if o.get("mirrorX") else 1) * s[0] / d[0], s[1] / d[1], s[2] / d[2])
        return head

    def place(self, n, o):
        for axis, angle in zip(AXES, o.get("rotation") or [0, 0, 0]):
            if abs(angle) > 0.001:
                rt.rotate(n, rt.AngleAxis(angle, rt.Point3(*axis)))
        n.position = self.point(o["position"])
        n.name = "AAI_" + o["id"]

    def find(self, edit):
        if edit.get("nodeId"):
            for n in rt.objects:
                if prop(n, "elvitia_id") == edit["nodeId"]:
                    return n
        return rt.getNodeByName(edit["nodeName"])

    def native(self, edit):
        n = self.find(edit)
        if n is None:
            raise RuntimeError("Max object not found: " + edit["nodeName"])
        op = edit["operation"]
        if op == "move":
            n.position = self.point(edit["position"])
        elif op == "rotate":
            at = n.position
            n.rotation = rt.Quat(0, 0, 0, 1)
            for axis, angle in zip(AXES, edit["rotation"]):
                if abs(angle) > 0.001:
                    rt.rotate(n, rt.AngleAxis(angle, rt.Point3(*axis)))
            n.position = at
        elif op == "recolor":
            n.material = self.material({"id": str(n.name), "color": edit["color"], "textureId": edit.get("textureId") or ""})
        elif op == "hide":
            n.isHidden = True
        else:
            rt.delete(n)

    def run(self):
        changes = self.job.get("changes") or {}
        keep, previous = set(changes.get("keepIds") or []), set(changes.get("previousIds") or [])
        protected = set(self.job.get("importedProtected") or []) if self.job.get("protectedNames") else set()
        for n in list(rt.objects):
            if not rt.isValidNode(n):
                continue
            logical = prop(n, "elvitia_logical")
            if prop(n, "elvitia_view") or (logical and logical not in keep and (not previous or logical in previous) and str(n.name) not in protected):
                rt.delete(n)
        for o in self.scene.get("objects") or []:
            if o["id"] not in keep:
                self.place(self.asset(o) if o["kind"] == "asset" else self.primitive(o), o)
        for edit in self.scene.get("nativeEdits") or []:
            self.native(edit)
        for i, light in enumerate(self.scene.get("lights") or []):
            lamp = rt.Omnilight(name="AAI_Light_%02d" % (i + 1), position=self.point(light["position"]), rgb=rt.Color(*light["color"]), multiplier=light.get("intensity", 0.8))
            rt.setUserProp(lamp, "elvitia_view", "light")
        os.makedirs(self.job["renders"], exist_ok=True)
        for i, c in enumerate(self.scene.get("cameras") or []):
            target = rt.Targetobject(position=self.point(c["target"]))
            camera = rt.Targetcamera(name="AAI_View_%02d" % (i + 1), position=self.point(c["position"]), target=target, fov=c.get("fov", 60))
            for n in (camera, target):
                rt.setUserProp(n, "elvitia_view", "camera")
            rt.render(camera=camera, outputSize=rt.Point2(1280, 720), outputfile=os.path.join(self.job["renders"], "view-%02d.png" % (i + 1)), vfb=False)
        if not LIVE and not rt.saveMaxFile(self.job["model"], quiet=True):
            raise RuntimeError("3ds Max could not save " + self.job["model"])


result = os.path.join(os.path.dirname(JOB_PATH), "result.json")
try:
    Builder(read(JOB_PATH)).run()
    write(result, {"ok": True})
except Exception as e:
    traceback.print_exc()
    write(result, {"ok": False, "error": str(e) or type(e).__name__})
