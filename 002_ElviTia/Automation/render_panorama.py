# Equirectangular 360° render of a Blender model from a saved panorama camera. The job gives the
# eye in millimetres, the yaw in degrees from +X (the image centre), the width and Cycles samples;
# the image is written to job["output"].
import json, math
import bpy

with open(__JOB_LITERAL__, encoding="utf-8-sig") as f: job = json.load(f)
bpy.ops.wm.open_mainfile(filepath=job["model"])
scene = bpy.context.scene
cam = bpy.data.objects.new("ElviTia 360", bpy.data.cameras.new("ElviTia 360")); scene.collection.objects.link(cam)
cam.location = [v * 0.001 for v in job["origin"]]
cam.rotation_mode, cam.rotation_euler = "XYZ", (math.pi / 2, 0, math.radians(job["yaw"]) - math.pi / 2)
cam.data.type, cam.data.clip_start, cam.data.clip_end = "PANO", 0.01, 10000
try: cam.data.panorama_type = "EQUIRECTANGULAR"
except AttributeError: cam.data.cycles.panorama_type = "EQUIRECTANGULAR"
scene.camera, scene.render.engine = cam, "CYCLES"
scene.cycles.samples = int(job["samples"])
r = scene.render
r.resolution_x, r.resolution_y, r.resolution_percentage, r.use_border = int(job["width"]), int(job["width"]) // 2, 100, False
r.pixel_aspect_x = r.pixel_aspect_y = 1
r.image_settings.file_format, r.image_settings.color_mode = "PNG", "RGB"
r.filepath = job["output"]
bpy.ops.render.render(write_still=True)
