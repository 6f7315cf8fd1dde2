# Opens the working model and writes the selectable preview: a binary STL with one contiguous triangle
# range per scene object (in the job's order) and the ranges as the object index.
import bpy, json, traceback

__PREVIEW_LOD__

JOB_PATH = __JOB_LITERAL__


def main(job):
    bpy.ops.wm.open_mainfile(filepath=job["modelPath"], load_ui=False)
    ranges = write_preview_stl(job["outputPath"], preview_groups(job["objectIds"]))
    if not ranges:
        raise RuntimeError("The model has no visible geometry.")
    with open(job["indexPath"], "w", encoding="utf-8") as f:
        json.dump(ranges, f)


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
