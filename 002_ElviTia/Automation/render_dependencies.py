# Visibility and dependency keys for camera renders: which scene objects a camera sees, and a key
# over everything its image depends on (camera, visible geometry and materials, lights, world,
# render settings), so an unchanged view can be reused from the cache.
import array, hashlib, math
import bpy
from mathutils import Vector


def owners(ids):
    """Blender object name -> scene object id, by custom property, name, collection or parent."""
    ids = set(ids); longest = sorted(ids, key=len, reverse=True); out = {}
    def find(o):
        while o:
            for v in [o.get(k) for k in ("elvitia_id", "object_id", "scene_id", "id")] + [o.name, o.name.rsplit(".", 1)[0]] + [c.name for c in o.users_collection]:
                if isinstance(v, str) and v in ids: return v
            for i in longest:
                if o.name.startswith(i) and o.name[len(i)] in "_-.: |": return i
            o = o.parent
        return None
    for o in bpy.data.objects:
        out[o.name] = find(o)
    return out


def aim(cam, position, target, fov, shift, clip, width, height, scene):
    """WPF camera to Blender: horizontal field of view in degrees, vertical shift in frame widths, +Z up."""
    scene.render.resolution_x, scene.render.resolution_y, scene.render.resolution_percentage = int(width), int(height), 100
    scene.render.pixel_aspect_x = scene.render.pixel_aspect_y = 1
    eye = Vector(position); cam.location = eye
    cam.rotation_mode = "QUATERNION"; cam.rotation_quaternion = (Vector(target) - eye).to_track_quat("-Z", "Y")
    cam.data.type, cam.data.sensor_fit = "PERSP", "HORIZONTAL"
    cam.data.angle_x = math.radians(fov); cam.data.shift_x, cam.data.shift_y = 0, shift
    cam.data.clip_start, cam.data.clip_end = max(clip, 0.005), 10000
    scene.camera = cam; bpy.context.view_layer.update()


def visible(scene, cam, owner, hidden, samples=64):
    """Casts a grid of rays through the frame; returns the ids seen and the (object, matrix) pairs hit."""
    dg = bpy.context.evaluated_depsgraph_get(); mw = cam.matrix_world; eye = mw.translation
    forward = (mw.to_quaternion() @ Vector((0, 0, -1))).normalized(); clip = cam.data.clip_start
    aspect = scene.render.resolution_x / scene.render.resolution_y
    nx, ny = (samples, max(2, round(samples / aspect))) if aspect >= 1 else (max(2, round(samples * aspect)), samples)
    tr, br, bl, tl = cam.data.view_frame(scene=scene); ids, hits = set(), set()
    for j in range(ny):
        for i in range(nx):
            d = (mw @ (bl + (br - bl) * ((i + .5) / nx) + (tl - bl) * ((j + .5) / ny)) - eye).normalized(); start = eye
            for _ in range(32):
                hit, loc, _, _, ob, m = scene.ray_cast(dg, start, d)
                if not hit: break
                ob = ob.original; o = owner.get(ob.name)
                if (loc - eye).dot(forward) >= clip and o not in hidden and not ob.hide_render:
                    if o: ids.add(o)
                    hits.add((ob.name, tuple(round(x, 5) for row in m for x in row)))
                    break
                start = loc + d * 1e-4
    return sorted(ids), sorted(hits)


def props(x):
    """Writable scalar and array RNA properties of x, as text."""
    if x is None: return ""
    out = []
    for p in x.bl_rna.properties:
        if p.is_readonly or p.type not in {"BOOLEAN", "INT", "FLOAT", "STRING", "ENUM"} or p.identifier in {"filepath", "name"}: continue
        v = getattr(x, p.identifier, None)
        out.append(p.identifier + "=" + repr(sorted(v) if isinstance(v, set) else v if isinstance(v, (str, int, float, bool)) or v is None else tuple(v)))
    return ";".join(out)


def tree(nt):
    if nt is None: return ""
    out = [l.from_node.name + "." + l.from_socket.identifier + ">" + l.to_node.name + "." + l.to_socket.identifier for l in nt.links]
    for n in nt.nodes:
        out.append(n.bl_idname + n.name + props(n))
        out += [s.identifier + repr(tuple(s.default_value) if hasattr(s.default_value, "__len__") and not isinstance(s.default_value, str) else s.default_value)
                for s in n.inputs if hasattr(s, "default_value")]
        image = getattr(n, "image", None)
        if image: out.append(image.filepath + repr(tuple(image.size)) + str(bool(image.packed_file)))
        if getattr(n, "node_tree", None): out.append(tree(n.node_tree))
    return "|".join(out)


def object_signature(o, dg, memo):
    if o.name not in memo:
        e = o.evaluated_get(dg); data = e.data; h = hashlib.sha256((o.type + props(o)).encode())
        if o.type == "MESH":
            co = array.array("f", [0.0]) * (len(data.vertices) * 3); data.vertices.foreach_get("co", co)
            h.update(co.tobytes()); h.update(str((len(data.polygons), len(data.loops))).encode())
        h.update("".join(props(s.material) + tree(getattr(s.material, "node_tree", None)) for s in e.material_slots).encode())
        memo[o.name] = h.hexdigest()
    return memo[o.name]


def lighting_signature(scene):
    """Lights, world and render/colour settings; read before any camera is set up."""
    parts = [props(scene.render), props(getattr(scene, "cycles", None)), props(getattr(scene, "eevee", None)),
             props(scene.view_settings), props(scene.display_settings)]
    if scene.world: parts.append(props(scene.world) + tree(scene.world.node_tree))
    for o in sorted((o for o in scene.objects if o.type == "LIGHT" and not o.hide_render), key=lambda o: o.name):
        parts.append(o.name + repr(tuple(tuple(r) for r in o.matrix_world)) + props(o.data) + tree(o.data.node_tree))
    return hashlib.sha256("\n".join(parts).encode()).hexdigest()


def dependency_key(base, camera, hits, memo):
    """One key over the lighting, the camera and every object the camera sees."""
    dg = bpy.context.evaluated_depsgraph_get()
    text = "render-dependencies-v1" + base + repr(camera) + "".join(n + repr(m) + object_signature(bpy.data.objects[n], dg, memo) for n, m in hits)
    return hashlib.sha256(text.encode()).hexdigest()
