# Exports a saved Blender model for another program: DAE (SketchUp) or FBX (3ds Max), modifiers applied.
import bpy, json, traceback

JOB_PATH = __JOB_LITERAL__


def main(job):
    bpy.ops.wm.open_mainfile(filepath=job["input"], load_ui=False)
    if job["format"] == "fbx":
        bpy.ops.export_scene.fbx(filepath=job["output"], use_mesh_modifiers=True, path_mode="COPY", embed_textures=True)
    elif job["format"] == "dae":
        bpy.ops.wm.collada_export(filepath=job["output"], apply_modifiers=True, triangulate=False)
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
