# Which scene objects each saved camera sees, for automatic object references. The job gives the
# model (as "stamp"), the scene ids and cameras in metres; job["output"] gets {camera path: [ids]}
# and job.json.result.json ok/error.
import json, math, os, traceback
import bpy
from mathutils import Vector

JOB = __JOB_LITERAL__


def owners(ids):
    ids = set(ids); longest = sorted(ids, key=len, reverse=True); out = {}
    def find(o):
        while o:
            for v in [o.get(k) for k in ("elvitia_id", "object_id", "scene_id", "id")] + [o.name, o.name.rsplit(".", 1)[0]] + [c.name for c in o.users_collection]:
                if isinstance(v, str) and v in ids: return v
            for i in longest:
                if o.name.startswith(i) and o.name[len(i)] in "_-.: |": return i
            o = o.parent
        return None
    for o in bpy.data.objects: out[o.name] = find(o)
    return out


def seen(scene, cam, owner, hidden, samples=64):
    dg = bpy.context.evaluated_depsgraph_get(); mw = cam.matrix_world; eye = mw.translation
    forward = (mw.to_quaternion() @ Vector((0, 0, -1))).normalized(); clip = cam.data.clip_start
    aspect = scene.render.resolution_x / scene.render.resolution_y
    nx, ny = (samples, max(2, round(samples / aspect))) if aspect >= 1 else (max(2, round(samples * aspect)), samples)
    tr, br, bl, tl = cam.data.view_frame(scene=scene); ids = set()
    for j in range(ny):
        for i in range(nx):
            d = (mw @ (bl + (br - bl) * ((i + .5) / nx) + (tl - bl) * ((j + .5) / ny)) - eye).normalized(); start = eye
            for _ in range(32):
                hit, loc, _, _, ob, _ = scene.ray_cast(dg, start, d)
                if not hit: break
                ob = ob.original; o = owner.get(ob.name)
                if (loc - eye).dot(forward) >= clip and o not in hidden and not ob.hide_render:
                    if o: ids.add(o)
                    break
                start = loc + d * 1e-4
    return sorted(ids)


def analyse(job):
    bpy.ops.wm.open_mainfile(filepath=job.get("model") or job["stamp"])
    scene = bpy.context.scene; owner = owners(job["ids"]); r = scene.render; result = {}
    for o in bpy.data.objects:
        if not o.hide_render: o.hide_viewport = False
    cam = bpy.data.objects.new("ElviTia visibility", bpy.data.cameras.new("ElviTia visibility")); scene.collection.objects.link(cam)
    scene.camera = cam; cam.rotation_mode = "QUATERNION"; cam.data.sensor_fit = "HORIZONTAL"
    for c in job["cameras"]:
        aspect = c.get("aspect") or 4 / 3
        w, h = (960, round(960 / aspect)) if aspect >= 1 else (round(960 * aspect), 960)
        r.resolution_x, r.resolution_y, r.resolution_percentage = w, h, 100; r.pixel_aspect_x = r.pixel_aspect_y = 1
        cam.location = Vector(c["position"]); cam.rotation_quaternion = (Vector(c["target"]) - cam.location).to_track_quat("-Z", "Y")
        cam.data.angle_x, cam.data.shift_x, cam.data.shift_y = math.radians(c["fov"]), 0, c["shift"]
        cam.data.clip_start, cam.data.clip_end = max(c.get("near") or 0, 0.005), 10000
        bpy.context.view_layer.update()
        result[c["path"]] = seen(scene, cam, owner, set(c.get("hidden") or []))
    with open(job["output"], "w", encoding="utf-8") as f: json.dump(result, f)


try:
    with open(JOB, encoding="utf-8-sig") as f: analyse(json.load(f))
    outcome = {"ok": True}
except Exception as e:
    traceback.print_exc(); outcome = {"ok": False, "error": str(e) or type(e).__name__}
with open(JOB + ".result.json", "w", encoding="utf-8") as f: json.dump(outcome, f)
