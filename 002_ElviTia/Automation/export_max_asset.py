# Converts a .max file to FBX in 3dsmaxbatch and reports to <job>.result.json.
import json, os, traceback
from pymxs import runtime as rt

JOB = __JOB_LITERAL__


def write(path, value):
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(value, f, indent=2)
    os.replace(path + ".tmp", path)


try:
    with open(JOB, encoding="utf-8-sig") as f:
        job = json.load(f)
    if not rt.loadMaxFile(job["source"], useFileUnits=True, quiet=True):
        raise RuntimeError("3ds Max could not open " + job["source"])
    if os.path.exists(job["output"]):
        os.remove(job["output"])
    rt.FBXExporterSetParam("EmbedTextures", True)
    rt.exportFile(job["output"], rt.Name("noPrompt"), using=rt.FBXEXP)
    if not os.path.exists(job["output"]) or os.path.getsize(job["output"]) == 0:
        raise RuntimeError("The FBX exporter wrote no file.")
    write(JOB + ".result.json", {"ok": True})
except Exception as e:
    traceback.print_exc()
    write(JOB + ".result.json", {"ok": False, "error": str(e) or type(e).__name__})
