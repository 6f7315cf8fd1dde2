# Renders saved camera views of a Blender model with its own lights and materials. For each camera
# it writes the PNG, then <png>.visibility.json (ids seen, camera in metres, model stamp, dependency
# key, reused), reusing a cached image when nothing the view depends on changed; job.json.result.json
# ends the run with ok/error.
import json, os, shutil, traceback
import bpy

__IES_LIGHTING__

__RENDER_DEPENDENCIES__

JOB = __JOB_LITERAL__
MM = 0.001


def save(path, value):
    with open(path + ".tmp", "w", encoding="utf-8") as f: json.dump(value, f)
    os.replace(path + ".tmp", path)


def render(job):
    bpy.ops.wm.open_mainfile(filepath=job["model"])
    scene = bpy.context.scene; base = lighting_signature(scene); owner = owners(job["objects"]); memo = {}
    for o in bpy.data.objects:
        if not o.hide_render: o.hide_viewport = False
    scene.render.image_settings.file_format, scene.render.image_settings.color_mode = "PNG", "RGB"
    scene.render.use_border = False
    cam = bpy.data.objects.new("ElviTia view", bpy.data.cameras.new("ElviTia view")); scene.collection.objects.link(cam)
    os.makedirs(job["cache"], exist_ok=True)
    for c in job["cameras"]:
        hidden = set(c.get("hidden") or []); shown = {o.name: o.hide_render for o in bpy.data.objects}
        for o in bpy.data.objects:
            if owner.get(o.name) in hidden: o.hide_render = True
        aim(cam, [v * MM for v in c["position"]], [v * MM for v in c["target"]], c["fov"], c["shift"], c["clip"] * MM, c["width"], c["height"], scene)
        ids, hits = visible(scene, cam, owner, hidden)
        key = dependency_key(base, [c[k] for k in ("width", "height", "position", "target", "fov", "shift", "clip")] + sorted(hidden), hits, memo)
        cached = os.path.join(job["cache"], key + ".png"); reused = os.path.exists(cached)
        if not reused:
            scene.render.filepath = cached[:-4] + ".part.png"
            bpy.ops.render.render(write_still=True)
            os.replace(scene.render.filepath, cached)
        shutil.copyfile(cached, c["output"] + ".part"); os.replace(c["output"] + ".part", c["output"])
        save(c["output"] + ".visibility.json", {"ids": ids, "position": [v * MM for v in c["position"]], "modelStamp": job["stamp"], "dependencyKey": key, "reused": reused})
        for o in bpy.data.objects: o.hide_render = shown.get(o.name, o.hide_render)


try:
    with open(JOB, encoding="utf-8-sig") as f: render(json.load(f))
    outcome = {"ok": True}
except Exception as e:
    traceback.print_exc(); outcome = {"ok": False, "error": str(e) or type(e).__name__}
save(JOB + ".result.json", outcome)
