# Builds scene.json in Blender (metres; scene values are millimetres), saves model.blend, renders one
# view per camera, writes preview.stl with its object index and receipt, native-lighting.json and result.json.
import bpy, bmesh, json, math, os, traceback
from mathutils import Euler, Matrix, Vector

__IES_LIGHTING__

__PREVIEW_LOD__

JOB_PATH = __JOB_LITERAL__
SCALE = 0.001
UNITS = {"Millimeters": ("METRIC", "MILLIMETERS"), "Centimeters": ("METRIC", "CENTIMETERS"), "Meters": ("METRIC", "METERS"),
         "Inches": ("IMPERIAL", "INCHES"), "Feet / Inches": ("IMPERIAL", "INCHES"), "Feet": ("IMPERIAL", "FEET")}
FINISHES = [(("chrome", "steel", "metal", "brass", "aluminium", "aluminum", "handle"), 1.0, 0.3),
            (("glass", "mirror", "glazing"), 0.0, 0.05), (("fabric", "upholster", "cushion", "rug", "curtain"), 0.0, 0.95),
            (("wood", "oak", "walnut", "teak", "veneer"), 0.0, 0.6), (("marble", "granite", "quartz", "tile", "ceramic"), 0.0, 0.25)]


def ticks(path):
    return "%d:%d" % (os.path.getsize(path), os.stat(path).st_mtime_ns // 100 + 621355968000000000)


def save_json(path, value):
    with open(path, "w", encoding="utf-8") as f:
        json.dump(value, f, indent=2)


def prism(loop, height):
    """A closed loop of (a, b) points extruded from 0 to height along the third axis."""
    n = len(loop)
    verts = [(a, b, 0.0) for a, b in loop] + [(a, b, height) for a, b in loop]
    faces = [list(range(n))[::-1], list(range(n, 2 * n))] + [[i, (i + 1) % n, n + (i + 1) % n, n + i] for i in range(n)]
    return verts, faces


def arc(half, top, rise, segments=64):
    return [(half * math.cos(math.pi * k / segments), top - rise + rise * math.sin(math.pi * k / segments)) for k in range(segments + 1)]


def clean(loop):
    return [p for i, p in enumerate(loop) if abs(p[0] - loop[i - 1][0]) + abs(p[1] - loop[i - 1][1]) > 1e-9]


def geometry(o):
    w, d, h = o["size"]
    if o["kind"] == "sphere":
        bm = bmesh.new()
        bmesh.ops.create_uvsphere(bm, u_segments=48, v_segments=24, radius=0.5)
        bmesh.ops.transform(bm, matrix=Matrix.Translation((0, 0, h / 2)) @ Matrix.Diagonal((w, d, h, 1)), verts=bm.verts)
        return bm
    if o["kind"] == "cylinder":
        verts, faces = prism([(w / 2 * math.cos(math.pi * k / 24), d / 2 * math.sin(math.pi * k / 24)) for k in range(48)], h)
    elif o.get("profile") in ("arched_panel", "arched_frame", "sink_partition"):
        rise, f = o["archRise"], o.get("frameWidth", 0)
        if o["profile"] == "arched_frame":
            loop = [(w / 2, 0)] + arc(w / 2, h, rise) + [(-w / 2, 0), (f - w / 2, 0)] + arc(w / 2 - f, h - f, rise - f)[::-1] + [(w / 2 - f, 0)]
        elif o["profile"] == "sink_partition":
            # Local -X is the counter front: a quarter arch rises from h - rise there to h at the back.
            loop = [(-w / 2, 0), (w / 2, 0)] + [(a + w / 2, b) for a, b in arc(w, h, rise)[32:]]
        else:
            loop = [(-w / 2, 0), (w / 2, 0)] + arc(w / 2, h, rise)
        verts, faces = prism(clean(loop), d)
        verts = [(a, c - d / 2, b) for a, b, c in verts]
    elif o.get("planOutline"):
        verts, faces = prism([(p[0] * w, p[1] * d) for p in o["planOutline"]], h)
    else:
        verts, faces = prism([(-w / 2, -d / 2), (w / 2, -d / 2), (w / 2, d / 2), (-w / 2, d / 2)], h)
    bm = bmesh.new()
    vs = [bm.verts.new(v) for v in verts]
    for f in faces:
        try:
            bm.faces.new([vs[i] for i in f])
        except ValueError:
            pass
    return bm


def box_uv(bm, o):
    """Each face is mapped once over the object's extent, as the app's preview stretches an image over it."""
    layer = bm.loops.layers.uv.new("UVMap")
    w, d, h = o["size"]
    s = o.get("textureScale", 1) or 1
    for face in bm.faces:
        axis = max(range(3), key=lambda i: abs(face.normal[i]))
        for loop in face.loops:
            x, y, z = loop.vert.co
            u, v = {0: (y / d + 0.5, z / h), 1: (x / w + 0.5, z / h), 2: (x / w + 0.5, y / d + 0.5)}[axis]
            u = (u - 0.5) / s * (-1 if o.get("textureMirror") else 1) + 0.5
            loop[layer].uv = (u, (v - 0.5) / s + 0.5)


def material(o, assets):
    mat = bpy.data.materials.new(o["id"])
    rgb, alpha = o.get("color", [210, 210, 210]), float(o.get("opacity", 1))
    base = ies_linear(rgb)
    mat.diffuse_color = base + [alpha]
    mat.use_nodes = True
    bsdf = mat.node_tree.nodes["Principled BSDF"]
    bsdf.inputs["Base Color"].default_value = base + [1]
    text = (o.get("label", "") + " " + o.get("role", "")).lower()
    for words, metallic, roughness in FINISHES:
        if any(word in text for word in words):
            bsdf.inputs["Metallic"].default_value, bsdf.inputs["Roughness"].default_value = metallic, roughness
            break
    if alpha < 1:
        bsdf.inputs["Alpha"].default_value = alpha
        if hasattr(mat, "blend_method"):
            mat.blend_method = "BLEND"
    if o.get("textureId"):
        image = mat.node_tree.nodes.new("ShaderNodeTexImage")
        image.image = bpy.data.images.load(assets[o["textureId"]], check_existing=True)
        mat.node_tree.links.new(image.outputs["Color"], bsdf.inputs["Base Color"])
    return mat


def place(ob, o):
    ob.location = [v * SCALE for v in o["position"]]
    ob.rotation_euler = Euler([math.radians(v) for v in o.get("rotation", [0, 0, 0])], "XYZ")
    if o.get("mirrorX"):
        ob.scale.x = -1
    ob["elvitia_id"] = o["id"]
    ob["elvitia_color"] = [float(c) for c in o.get("color", [210, 210, 210])]


def build_part(o, assets, collection):
    bm = geometry(o)
    bmesh.ops.transform(bm, matrix=Matrix.Diagonal((SCALE, SCALE, SCALE, 1)), verts=bm.verts)
    bmesh.ops.recalc_face_normals(bm, faces=bm.faces)
    if o.get("textureId"):
        metres = [v * SCALE for v in o["size"]]
        box_uv(bm, dict(o, size=metres))
    mesh = bpy.data.meshes.new(o["id"])
    bm.to_mesh(mesh)
    bm.free()
    mesh.materials.append(material(o, assets))
    ob = bpy.data.objects.new(o["id"], mesh)
    collection.objects.link(ob)
    if o.get("bevelRadius", 0) > 0:
        bevel = ob.modifiers.new("Bevel", "BEVEL")
        bevel.width, bevel.segments, bevel.limit_method = o["bevelRadius"] * SCALE, 3, "ANGLE"
    place(ob, o)
    return ob


def build_asset(o, assets, collection):
    path = assets.get(o["assetId"])
    if not path:
        raise RuntimeError("Library model %s for %s is not a Blender file in this project." % (o["assetId"], o["id"]))
    with bpy.data.libraries.load(path, link=False) as (source, target):
        target.objects = list(source.objects)
    parts = [p for p in target.objects if p is not None and p.type != "CAMERA" and "elvitia_light" not in p]
    for p in parts:
        for key in ("elvitia_id", "elvitia_color"):
            p.pop(key, None)
        collection.objects.link(p)
    bpy.context.view_layer.update()
    corners = [p.matrix_world @ Vector(c) for p in parts if p.type == "MESH" for c in p.bound_box]
    if not corners:
        raise RuntimeError("Library model %s has no mesh." % o["assetId"])
    low = Vector([min(c[i] for c in corners) for i in range(3)])
    high = Vector([max(c[i] for c in corners) for i in range(3)])
    size = [v * SCALE for v in o["size"]]
    fit = Matrix.Diagonal([size[i] / (high[i] - low[i]) if high[i] - low[i] > 1e-9 else 1 for i in range(3)] + [1]).to_4x4()
    fit = fit @ Matrix.Translation((-(low.x + high.x) / 2, -(low.y + high.y) / 2, -low.z))
    root = bpy.data.objects.new(o["id"], None)
    collection.objects.link(root)
    for p in parts:
        if p.parent is None or p.parent not in parts:
            world = p.matrix_world.copy()
            p.parent = root
            p.matrix_parent_inverse = Matrix.Identity(4)
            p.matrix_basis = fit @ world
    place(root, o)
    return root


def native_edit(e, assets):
    ob = bpy.data.objects.get(e["nodeName"])
    if ob is None:
        raise RuntimeError("Native object not found: " + e["nodeName"])
    op = e["operation"]
    if op == "delete":
        bpy.data.objects.remove(ob)
    elif op == "hide":
        ob.hide_render = ob.hide_viewport = True
        ob.hide_set(True)
    elif op == "move":
        ob.location = [v * SCALE for v in e["position"]]
    elif op == "rotate":
        ob.rotation_euler = Euler([math.radians(v) for v in e["rotation"]], "XYZ")
    elif op == "recolor" and ob.type == "MESH":
        o = {"id": ob.name, "color": e["color"], "textureId": e.get("textureId", ""), "label": ob.name}
        ob.data.materials.clear()
        ob.data.materials.append(material(o, assets))


def camera(c, i):
    data = bpy.data.cameras.new(c.get("name") or "View %02d" % i)
    data.sensor_fit, data.angle = "HORIZONTAL", math.radians(c.get("fov", 60))
    data.shift_y, data.clip_start, data.clip_end = c.get("verticalShift", 0), 0.05, 2000
    ob = bpy.data.objects.new(c.get("name") or data.name, data)
    ob.location = Vector(c["position"]) * SCALE
    ob.rotation_euler = (Vector(c["target"]) * SCALE - ob.location).to_track_quat("-Z", "Y").to_euler()
    ob["elvitia_camera"] = i
    bpy.context.scene.collection.objects.link(ob)
    return ob


def main(job):
    run = os.path.dirname(job["blend"])
    with open(job["scene"], encoding="utf-8-sig") as f:
        scene = json.load(f)
    assets = job.get("assets") or {}
    keep = set((job.get("objectChanges") or {}).get("keepIds") or []) | {""}
    fresh = not (job.get("previous") and os.path.isfile(job["previous"]))
    if not fresh:
        bpy.ops.wm.open_mainfile(filepath=job["previous"], load_ui=False)
    stale = [ob for ob in bpy.data.objects if fresh or "elvitia_camera" in ob or "elvitia_light" in ob or ob.get("elvitia_id", "") not in keep]
    for ob in {p for ob in stale for p in preview_tree(ob)}:
        bpy.data.objects.remove(ob)
    present = {ob["elvitia_id"] for ob in bpy.data.objects if "elvitia_id" in ob}
    system, unit = UNITS.get(job.get("units"), UNITS["Millimeters"])
    settings = bpy.context.scene.unit_settings
    settings.system, settings.length_unit = system, unit
    collection = bpy.data.collections.get("ElviTia") or bpy.data.collections.new("ElviTia")
    if collection.name not in bpy.context.scene.collection.children:
        bpy.context.scene.collection.children.link(collection)
    for o in scene["objects"]:
        if o["id"] not in present:
            (build_asset if o["kind"] == "asset" else build_part)(o, assets, collection)
    for e in scene.get("nativeEdits") or []:
        native_edit(e, assets)
    save_json(os.path.join(run, "native-lighting.json"), {"lights": ies_lighting(scene, SCALE)})
    cameras = [camera(c, i + 1) for i, c in enumerate(scene["cameras"])]
    bpy.context.scene.camera = cameras[0] if cameras else None
    bpy.context.view_layer.update()
    bpy.ops.wm.save_as_mainfile(filepath=job["blend"])
    mesh = os.path.join(run, "preview.stl")
    try:
        save_json(mesh + ".objects.json", write_preview_stl(mesh, preview_groups([o["id"] for o in scene["objects"]])))
        stamp = ticks(mesh)
        save_json(mesh + ".source.json", {"source": "Blender model geometry", "meshStamp": stamp})
        save_json(os.path.join(run, "preview-receipt.json"), {"meshStamp": stamp, "objectIndexStamp": ticks(mesh + ".objects.json")})
        if os.path.exists(mesh + ".error.txt"):
            os.remove(mesh + ".error.txt")
    except Exception as error:
        traceback.print_exc()
        with open(mesh + ".error.txt", "w", encoding="utf-8") as f:
            f.write(str(error))
    if job.get("renderViews"):
        render = bpy.context.scene.render
        render.engine = "BLENDER_WORKBENCH"
        render.resolution_x, render.resolution_y, render.resolution_percentage = 1280, 960, 100
        shading = bpy.context.scene.display.shading
        shading.light, shading.color_type, shading.show_shadows, shading.show_cavity = "STUDIO", "TEXTURE", True, True
        os.makedirs(job["renders"], exist_ok=True)
        for i, ob in enumerate(cameras):
            bpy.context.scene.camera = ob
            render.filepath = os.path.join(job["renders"], "view-%02d.png" % (i + 1))
            bpy.ops.render.render(write_still=True)


if __name__ == "__main__":
    with open(JOB_PATH, encoding="utf-8-sig") as f:
        job = json.load(f)
    result = os.path.join(os.path.dirname(job["blend"]), "result.json")
    try:
        main(job)
        save_json(result, {"ok": True})
    except Exception as error:
        traceback.print_exc()
        save_json(result, {"ok": False, "error": str(error) or type(error).__name__})
