# Preview mesh detail: evaluated world triangles per object, decimated above a face budget, written
# as a binary STL whose face attribute carries the colour (bit 15 set, 3 bits per channel).
import struct

PREVIEW_TOTAL_FACES = 400000


def preview_face_limit(count):
    return max(500, min(20000, PREVIEW_TOTAL_FACES // max(1, count)))


def preview_code(rgb):
    r, g, b = (max(0, min(7, int(round(float(c) / 255 * 7)))) for c in rgb)
    return 0x8000 | r << 12 | g << 7 | b << 2


def preview_colour(ob):
    if "elvitia_color" in ob:
        return [int(round(c)) for c in ob["elvitia_color"]]
    for slot in ob.material_slots:
        if slot.material:
            c = slot.material.diffuse_color
            return [int(round(max(0.0, min(1.0, c[i] if c[i] <= 0.0031308 else 1.055 * c[i] ** (1 / 2.4) - 0.055)) * 255)) for i in range(3)]
    return [180, 180, 180]


def preview_triangles(objects, limit):
    """World-space triangles of the visible objects, each reduced to about limit faces."""
    import bpy
    triangles = []
    for ob in objects:
        if ob.hide_render or ob.type not in {"MESH", "CURVE", "SURFACE", "META", "FONT"}:
            continue
        lod = None
        if ob.type == "MESH" and len(ob.data.polygons) * 2 > limit:
            lod = ob.modifiers.new("PreviewLOD", "DECIMATE")
            lod.ratio = max(0.01, limit / (len(ob.data.polygons) * 2.0))
        depsgraph = bpy.context.evaluated_depsgraph_get()
        evaluated = ob.evaluated_get(depsgraph)
        mesh = evaluated.to_mesh()
        if mesh is not None:
            mesh.calc_loop_triangles()
            m = evaluated.matrix_world
            points = [m @ v.co for v in mesh.vertices]
            triangles.extend([points[i] for i in t.vertices] for t in mesh.loop_triangles)
            evaluated.to_mesh_clear()
        if lod:
            ob.modifiers.remove(lod)
    return triangles


def preview_tree(ob):
    return [ob] + list(ob.children_recursive)


def write_preview_stl(path, groups):
    """groups: (id, [r, g, b], triangles). Returns the contiguous triangle ranges of the non-empty groups."""
    ranges, start = [], 0
    with open(path, "wb") as f:
        f.write(b"ElviTia preview".ljust(80, b" "))
        f.write(struct.pack("<I", 0))
        for key, rgb, triangles in groups:
            if not triangles:
                continue
            code = preview_code(rgb)
            for a, b, c in triangles:
                n = (b - a).cross(c - a)
                n = n.normalized() if n.length > 0 else n
                f.write(struct.pack("<12fH", n.x, n.y, n.z, a.x, a.y, a.z, b.x, b.y, b.z, c.x, c.y, c.z, code))
            ranges.append({"id": key, "start": start, "count": len(triangles), "color": [int(v) for v in rgb]})
            start += len(triangles)
        f.seek(80)
        f.write(struct.pack("<I", start))
    return ranges


def preview_groups(ids):
    """Groups for the objects tagged with ids, in that order, then one group with any other geometry."""
    import bpy
    tagged = {}
    for ob in bpy.data.objects:
        key = ob.get("elvitia_id")
        if key and (ob.parent is None or ob.parent.get("elvitia_id") != key):
            tagged[key] = ob
    limit = preview_face_limit(len(ids) + 1)
    groups, used = [], set()
    for key in ids:
        ob = tagged.get(key) or bpy.data.objects.get(key)
        if ob is None:
            continue
        tree = preview_tree(ob)
        used.update(tree)
        groups.append((key, preview_colour(ob), preview_triangles(tree, limit)))
    rest = [o for o in bpy.context.scene.objects if o not in used and not o.get("elvitia_id")]
    if rest:
        groups.append(("", [180, 180, 180], preview_triangles(rest, limit * 4)))
    return groups
