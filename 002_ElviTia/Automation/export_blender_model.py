# Exports a saved Blender model for another program: DAE (SketchUp) or FBX (3ds Max), modifiers applied.
# Blender 5 has no COLLADA exporter, so the DAE is written here from the evaluated meshes.
import bpy, json, traceback
from datetime import datetime, timezone
from xml.sax.saxutils import quoteattr

JOB_PATH = __JOB_LITERAL__


def colour(material):
    """The material's base colour (its viewport colour without a Principled BSDF) as sRGB 0-1."""
    nodes = material.node_tree.nodes if material and material.node_tree else []
    bsdf = next((n for n in nodes if n.type == "BSDF_PRINCIPLED"), None)
    c = bsdf.inputs["Base Color"].default_value if bsdf else material.diffuse_color if material else (0.8, 0.8, 0.8)
    c = [max(0.0, min(1.0, v)) for v in c[:3]]
    return tuple(round(v * 12.92 if v <= 0.0031308 else 1.055 * v ** (1 / 2.4) - 0.055, 4) for v in c)


def write_dae(path):
    """COLLADA 1.4.1: one node per rendered object, named after it, holding its world-space triangles
    grouped by material colour."""
    depsgraph = bpy.context.evaluated_depsgraph_get()
    colours, geometries, nodes = {}, [], []
    for ob in bpy.context.scene.objects:
        if ob.hide_render or ob.type not in {"MESH", "CURVE", "SURFACE", "META", "FONT"}:
            continue
        evaluated = ob.evaluated_get(depsgraph)
        mesh = evaluated.to_mesh()
        if mesh is None:
            continue
        mesh.calc_loop_triangles()
        keys = [colours.setdefault(colour(slot.material), "m%d" % len(colours)) for slot in ob.material_slots]
        keys = keys or [colours.setdefault(colour(None), "m%d" % len(colours))]
        parts = {}
        for t in mesh.loop_triangles:
            parts.setdefault(keys[min(t.material_index, len(keys) - 1)], []).extend(t.vertices)
        points = " ".join(str(round(c, 6)) for v in mesh.vertices for c in evaluated.matrix_world @ v.co)
        count = len(mesh.vertices)
        evaluated.to_mesh_clear()
        if not parts:
            continue
        g = "g%d" % len(geometries)
        triangles = "".join(f'<triangles material="{k}" count="{len(p) // 3}"><input semantic="VERTEX" source="#{g}-v" offset="0"/>'
                            f'<p>{" ".join(map(str, p))}</p></triangles>' for k, p in parts.items())
        geometries.append(f'<geometry id="{g}" name={quoteattr(ob.name)}><mesh><source id="{g}-p">'
                          f'<float_array id="{g}-a" count="{count * 3}">{points}</float_array><technique_common>'
                          f'<accessor source="#{g}-a" count="{count}" stride="3"><param name="X" type="float"/>'
                          f'<param name="Y" type="float"/><param name="Z" type="float"/></accessor></technique_common></source>'
                          f'<vertices id="{g}-v"><input semantic="POSITION" source="#{g}-p"/></vertices>{triangles}</mesh></geometry>')
        bound = "".join(f'<instance_material symbol="{k}" target="#{k}"/>' for k in parts)
        nodes.append(f'<node id="n{g}" name={quoteattr(ob.name)} type="NODE"><instance_geometry url="#{g}">'
                     f'<bind_material><technique_common>{bound}</technique_common></bind_material></instance_geometry></node>')
    if not nodes:
        raise RuntimeError("The model has no visible geometry.")
    now = datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")
    effects = "".join(f'<effect id="{k}-fx"><profile_COMMON><technique sid="common"><lambert><diffuse>'
                      f'<color>{" ".join(map(str, c))} 1</color></diffuse></lambert></technique></profile_COMMON></effect>' for c, k in colours.items())
    materials = "".join(f'<material id="{k}" name="Colour {"%02X%02X%02X" % tuple(round(v * 255) for v in c)}">'
                        f'<instance_effect url="#{k}-fx"/></material>' for c, k in colours.items())
    with open(path, "w", encoding="utf-8") as f:
        f.write('<?xml version="1.0" encoding="utf-8"?>\n<COLLADA xmlns="http://www.collada.org/2005/11/COLLADASchema" version="1.4.1">'
                f'<asset><created>{now}</created><modified>{now}</modified>'
                f'<unit name="meter" meter="{bpy.context.scene.unit_settings.scale_length}"/><up_axis>Z_UP</up_axis></asset>'
                f'<library_effects>{effects}</library_effects><library_materials>{materials}</library_materials>'
                f'<library_geometries>{"".join(geometries)}</library_geometries>'
                f'<library_visual_scenes><visual_scene id="scene">{"".join(nodes)}</visual_scene></library_visual_scenes>'
                '<scene><instance_visual_scene url="#scene"/></scene></COLLADA>\n')


def main(job):
    bpy.ops.wm.open_mainfile(filepath=job["input"], load_ui=False)
    if job["format"] == "fbx":
        bpy.ops.export_scene.fbx(filepath=job["output"], use_mesh_modifiers=True, path_mode="COPY", embed_textures=True)
    elif job["format"] == "dae":
        write_dae(job["output"])
    else:
        raise RuntimeError("Unsupported export format: " + job["format"])


if __name__ == "__main__":
    with open(JOB_PATH, encoding="utf-8-sig") as f:
        job = json.load(f)
    try:
        main(job)
        result = {"ok": True}
    except Exception as error:
        traceback.print_exc()
        result = {"ok": False, "error": str(error) or type(error).__name__}
    with open(JOB_PATH + ".result.json", "w", encoding="utf-8") as f:
        json.dump(result, f)
