# Lighting: scene lights as small area lights, a spot downlight under each lighting fixture, and a
# soft world. Lights carry "elvitia_light" so a rebuild can drop them.
import math


def ies_linear(rgb):
    c = [max(0.0, min(1.0, float(v) / 255)) for v in rgb]
    return [v / 12.92 if v <= 0.04045 else ((v + 0.055) / 1.055) ** 2.4 for v in c]


def ies_world(strength=0.35):
    import bpy
    world = bpy.context.scene.world or bpy.data.worlds.new("World")
    bpy.context.scene.world = world
    world.use_nodes = True
    background = world.node_tree.nodes.get("Background")
    if background:
        background.inputs[0].default_value = (0.8, 0.8, 0.8, 1)
        background.inputs[1].default_value = strength


def ies_light(name, location, rgb, watts, kind="AREA", size=0.5):
    import bpy
    light = bpy.data.lights.new(name, kind)
    light.color = ies_linear(rgb)
    light.energy = watts
    if kind == "AREA":
        light.size = size
    elif kind == "SPOT":
        light.spot_size = math.radians(120)
        light.spot_blend = 0.6
    ob = bpy.data.objects.new(name, light)
    ob.location = location
    ob["elvitia_light"] = True
    bpy.context.scene.collection.objects.link(ob)
    return ob


def ies_lighting(scene, scale):
    """Adds the scene's lights and fixture downlights (positions in scene millimetres times scale)
    and returns one record per light for native-lighting.json."""
    records = []
    for i, l in enumerate(scene.get("lights") or []):
        watts = 250.0 * float(l.get("intensity", 0.8))
        ies_light("Light %02d" % (i + 1), [v * scale for v in l["position"]], l.get("color", [255, 245, 230]), watts)
        records.append({"name": "Light %02d" % (i + 1), "kind": "area", "position": l["position"], "color": l.get("color"), "watts": watts})
    for o in scene.get("objects") or []:
        if o.get("category") != "lighting_fixture":
            continue
        x, y, z = o["position"]
        ob = ies_light("Fixture " + o["id"], [x * scale, y * scale, (z - 10) * scale], [255, 240, 220], 60.0, "SPOT")
        records.append({"name": ob.name, "kind": "spot", "object": o["id"], "position": [x, y, z - 10], "watts": 60.0})
    if not records:
        objects = scene.get("objects") or []
        if objects:
            top = max(o["position"][2] + o["size"][2] for o in objects)
            cx = sum(o["position"][0] for o in objects) / len(objects)
            cy = sum(o["position"][1] for o in objects) / len(objects)
            for i, (dx, dy) in enumerate([(-1, -1), (1, -1), (1, 1), (-1, 1)]):
                position = [cx + dx * 800, cy + dy * 800, top - 100]
                ies_light("Rig %d" % (i + 1), [v * scale for v in position], [255, 245, 230], 150.0, size=1.0)
                records.append({"name": "Rig %d" % (i + 1), "kind": "area", "position": position, "watts": 150.0})
    ies_world()
    return records
