# Imports a model file (FBX, OBJ, STL, PLY, glTF, USD, Alembic) into an empty scene and saves it as .blend.
import bpy, json, os, traceback

JOB_PATH = __JOB_LITERAL__


def importer(extension):
    wm = dir(bpy.ops.wm)
    if extension == ".fbx":
        return bpy.ops.import_scene.fbx, {}
    if extension in (".glb", ".gltf"):
        return bpy.ops.import_scene.gltf, {}
    if extension == ".obj":
        return (bpy.ops.wm.obj_import, {}) if "obj_import" in wm else (bpy.ops.import_scene.obj, {})
    if extension == ".stl":
        return (bpy.ops.wm.stl_import, {}) if "stl_import" in wm else (bpy.ops.import_mesh.stl, {})
    if extension == ".ply":
        return (bpy.ops.wm.ply_import, {}) if "ply_import" in wm else (bpy.ops.import_mesh.ply, {})
    if extension in (".usd", ".usda", ".usdc", ".usdz"):
        return bpy.ops.wm.usd_import, {}
    if extension == ".abc":
        return bpy.ops.wm.alembic_import, {"as_background_job": False}
    raise RuntimeError("Unsupported model format: " + extension)


def main(job):
    for ob in list(bpy.data.objects):
        bpy.data.objects.remove(ob)
    run, options = importer(os.path.splitext(job["source"])[1].lower())
    if "FINISHED" not in run(filepath=job["source"], **options):
        raise RuntimeError("Blender could not import " + os.path.basename(job["source"]))
    if not any(ob.type == "MESH" for ob in bpy.data.objects):
        raise RuntimeError("The imported file has no mesh geometry.")
    bpy.ops.wm.save_as_mainfile(filepath=job["output"])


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
