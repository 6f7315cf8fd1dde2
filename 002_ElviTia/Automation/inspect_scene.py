# Reads a .max file in 3dsmaxbatch: writes its object inventory, the names of its original nodes and
# (when asked) one overview render, then inspect-result.json beside the job.
import json, os, traceback
from pymxs import runtime as rt

JOB = __JOB_LITERAL__
MM = {"inches": 25.4, "feet": 304.8, "miles": 1609344.0, "millimeters": 1.0, "centimeters": 10.0, "meters": 1000.0, "kilometers": 1000000.0}


def write(path, value):
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(value, f, indent=2)
    os.replace(path + ".tmp", path)


def unit_name():
    return str(rt.units.SystemType).lstrip("#").lower()


def prop(node, key):
    value = rt.getUserProp(node, key)
    return "" if value is None else str(value)


def describe(node, mm):
    try:
        lo, hi = node.min, node.max
        return {"name": node.name, "nodeId": prop(node, "elvitia_id"), "logicalId": prop(node, "elvitia_logical"),
                "class": str(rt.classOf(node)), "parent": node.parent.name if node.parent else "",
                "layer": node.layer.name, "hidden": bool(node.isHidden),
                "material": node.material.name if node.material else "",
                "min": [lo.x * mm, lo.y * mm, lo.z * mm], "max": [hi.x * mm, hi.y * mm, hi.z * mm]}
    except Exception as e:
        return {"name": str(node.name), "inspectionError": str(e)}


def preview(path):
    geometry = [n for n in rt.objects if rt.superClassOf(n) == rt.GeometryClass and not n.isHidden]
    if not geometry:
        raise RuntimeError("The model has no visible geometry to preview.")
    lo = [min(getattr(n.min, a) for n in geometry) for a in "xyz"]
    hi = [max(getattr(n.max, a) for n in geometry) for a in "xyz"]
    centre = [(a + b) / 2 for a, b in zip(lo, hi)]
    reach = max(max(b - a for a, b in zip(lo, hi)), 1.0)
    target = rt.Targetobject(position=rt.Point3(*centre))
    camera = rt.Targetcamera(position=rt.Point3(centre[0] + reach, centre[1] - reach * 1.2, centre[2] + reach * 0.8), target=target, fov=50)
    try:
        rt.render(camera=camera, outputSize=rt.Point2(1280, 720), outputfile=path, vfb=False)
    finally:
        rt.delete(camera)
        rt.delete(target)


def main(job):
    if not rt.loadMaxFile(job["model"], useFileUnits=True, quiet=True):
        raise RuntimeError("3ds Max could not open " + job["model"])
    mm = MM.get(unit_name(), 1.0) * rt.units.SystemScale
    nodes = list(rt.objects)
    write(job["inventory"], {"unitSystem": unit_name(), "systemScale": rt.units.SystemScale, "lengthUnit": "mm",
                             "geometryCount": sum(1 for n in nodes if rt.superClassOf(n) == rt.GeometryClass),
                             "objectCount": len(nodes), "objects": [describe(n, mm) for n in nodes]})
    write(job["protectedNames"], sorted(set(str(n.name) for n in nodes)))
    if job.get("preview", True):
        os.makedirs(job["renders"], exist_ok=True)
        preview(os.path.join(job["renders"], "view-01.png"))


result = os.path.join(os.path.dirname(JOB), "inspect-result.json")
try:
    with open(JOB, encoding="utf-8-sig") as f:
        main(json.load(f))
    write(result, {"ok": True})
except Exception as e:
    traceback.print_exc()
    write(result, {"ok": False, "error": str(e) or type(e).__name__})
