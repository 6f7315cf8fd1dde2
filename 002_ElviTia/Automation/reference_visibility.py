# Which scene objects each saved camera sees, for automatic object references. The job gives the
# model (as "stamp"), the scene ids and cameras in metres; job["output"] gets {camera path: [ids]}
# and job.json.result.json ok/error.
import json, traceback
import bpy

__RENDER_DEPENDENCIES__

JOB = __JOB_LITERAL__


def analyse(job):
    bpy.ops.wm.open_mainfile(filepath=job.get("model") or job["stamp"])
    scene = bpy.context.scene; owner = owners(job["ids"]); result = {}
    for o in bpy.data.objects:
        if not o.hide_render: o.hide_viewport = False
    cam = bpy.data.objects.new("ElviTia visibility", bpy.data.cameras.new("ElviTia visibility")); scene.collection.objects.link(cam)
    for c in job["cameras"]:
        aspect = c.get("aspect") or 4 / 3
        w, h = (960, round(960 / aspect)) if aspect >= 1 else (round(960 * aspect), 960)
        aim(cam, c["position"], c["target"], c["fov"], c["shift"], c.get("near") or 0, w, h, scene)
        result[c["path"]] = visible(scene, cam, owner, set(c.get("hidden") or []))[0]
    with open(job["output"], "w", encoding="utf-8") as f: json.dump(result, f)


try:
    with open(JOB, encoding="utf-8-sig") as f: analyse(json.load(f))
    outcome = {"ok": True}
except Exception as e:
    traceback.print_exc(); outcome = {"ok": False, "error": str(e) or type(e).__name__}
with open(JOB + ".result.json", "w", encoding="utf-8") as f: json.dump(outcome, f)
