# Run by "SketchUp.exe <model> -RubyStartup build_sketchup.rb". Marks job.json.loaded at once, then
# builds scene.json (millimetres) as tagged groups and component instances, saves model.skp, exports
# one view-NN.png per camera and writes result.json beside the job.
require 'json'
require 'fileutils'

module ElviTiaBuild
  JOB = JSON.parse(<<'JOB_JSON')[0]
[__JOB_LITERAL__]
JOB_JSON
  UNITS = { 'Inches' => [0, 0], 'Feet / Inches' => [0, 1], 'Feet' => [1, 0], 'Millimeters' => [2, 0], 'Centimeters' => [3, 0], 'Meters' => [4, 0] }

  def self.write(path, value)
    File.write(path + '.tmp', JSON.pretty_generate(value))
    File.rename(path + '.tmp', path)
  end

  def self.read(path)
    JSON.parse(File.read(path, encoding: 'bom|utf-8'))
  end

  def self.mm(values)
    values.map { |v| v.to_f.mm }
  end

  def self.material(model, o, assets)
    m = model.materials.add('AAI_' + o['id'])
    m.color = Sketchup::Color.new(*o['color'].map(&:to_i))
    m.alpha = (o['opacity'] || 1).to_f
    unless o['textureId'].to_s.empty?
      path = assets[o['textureId']] or raise "Texture #{o['textureId']} is not in the project library."
      m.texture = path
      m.texture.size = (1000.0 * (o['textureScale'] || 1).to_f).mm
    end
    m
  end

  def self.primitive(model, o, s, assets)
    group = model.entities.add_group
    ents = group.entities
    if o['kind'] == 'sphere'
      mesh = Geom::PolygonMesh.new
      rows, cols = 12, 24
      at = lambda do |i, j|
        t, p = Math::PI * i / rows, 2 * Math::PI * j / cols
        Geom::Point3d.new(s[0] / 2 * Math.sin(t) * Math.cos(p), s[1] / 2 * Math.sin(t) * Math.sin(p), s[2] / 2 * (1 - Math.cos(t)))
      end
      rows.times do |i|
        cols.times do |j|
          mesh.add_polygon(at.(i, j), at.(i + 1, j), at.(i + 1, j + 1)) if i < rows - 1
          mesh.add_polygon(at.(i, j), at.(i + 1, j + 1), at.(i, j + 1)) if i > 0
        end
      end
      ents.add_faces_from_mesh(mesh)
    else
      points = if o['kind'] == 'box'
                 [[-s[0] / 2, -s[1] / 2, 0], [s[0] / 2, -s[1] / 2, 0], [s[0] / 2, s[1] / 2, 0], [-s[0] / 2, s[1] / 2, 0]]
               else
                 (0...32).map { |i| a = 2 * Math::PI * i / 32; [s[0] / 2 * Math.cos(a), s[1] / 2 * Math.sin(a), 0] }
               end
      face = ents.add_face(points)
      face.reverse! if face.normal.z < 0
      face.pushpull(s[2])
    end
    group.material = material(model, o, assets)
    group
  end

  def self.asset(model, o, s, assets)
    path = assets[o['assetId']] or raise "Model #{o['assetId']} is not in the project library."
    definition = model.definitions.load(path)
    box = definition.bounds
    c = box.center
    scale = [s[0] / [box.width, 0.001].max * (o['mirrorX'] ? -1 : 1), s[1] / [box.height, 0.001].max, s[2] / [box.depth, 0.001].max]
    fit = Geom::Transformation.scaling(*scale) * Geom::Transformation.translation([-c.x, -c.y, -box.min.z])
    model.entities.add_instance(definition, fit)
  end

  def self.placement(o)
    t = Geom::Transformation.translation(Geom::Vector3d.new(*mm(o['position'])))
    [[Z_AXIS, 2], [Y_AXIS, 1], [X_AXIS, 0]].each do |axis, i|
      angle = (o['rotation'] || [0, 0, 0])[i].to_f
      t *= Geom::Transformation.rotation(ORIGIN, axis, angle.degrees) if angle.abs > 0.001
    end
    t
  end

  def self.build(job)
    scene = read(job['scene'])
    model = Sketchup.active_model
    previous = job['fallbackPrevious'].to_s
    if !previous.empty? && File.expand_path(model.path.to_s).casecmp(File.expand_path(previous)) != 0
      Sketchup.open_file(previous)
      model = Sketchup.active_model
    end
    assets = job['assets'] || {}
    changes = job['changes'] || {}
    keep, known = changes['keepIds'] || [], changes['previousIds'] || []
    model.start_operation('ElviTia build', true)
    unit, style = UNITS[job['units']] || UNITS['Millimeters']
    model.options['UnitsOptions']['LengthUnit'] = unit
    model.options['UnitsOptions']['LengthFormat'] = style
    model.entities.to_a.each do |e|
      id = e.valid? && e.get_attribute('ElviTia', 'id')
      e.erase! if id && !keep.include?(id) && (known.empty? || known.include?(id))
    end
    (scene['objects'] || []).each do |o|
      next if keep.include?(o['id'])
      s = mm(o['size'])
      entity = o['kind'] == 'asset' ? asset(model, o, s, assets) : primitive(model, o, s, assets)
      entity.name = 'AAI_' + o['id']
      entity.set_attribute('ElviTia', 'id', o['id'])
      entity.set_attribute('ElviTia', 'label', o['label'].to_s)
      entity.transform!(placement(o))
    end
    model.commit_operation
    FileUtils.mkdir_p(job['renders'])
    view = model.active_view
    (scene['cameras'] || []).each_with_index do |c, i|
      eye, target = Geom::Point3d.new(*mm(c['position'])), Geom::Point3d.new(*mm(c['target']))
      up = eye.vector_to(target).parallel?(Z_AXIS) ? Y_AXIS : Z_AXIS
      view.camera = Sketchup::Camera.new(eye, target, up, true, (c['fov'] || 60).to_f)
      image = File.join(job['renders'], format('view-%02d.png', i + 1))
      view.write_image(filename: image, width: 1280, height: 720, antialias: true, transparent: false) or raise "SketchUp could not export #{image}."
    end
    model.save(job['output']) or raise 'SketchUp could not save the model.'
  end

  def self.run
    result = File.join(File.dirname(JOB), 'result.json')
    begin
      build(read(JOB))
      write(result, { ok: true })
      UI.start_timer(1, false) { Sketchup.quit }
    rescue StandardError => e
      Sketchup.active_model.abort_operation rescue nil
      write(result, { ok: false, error: e.message })
    end
  end
end

File.write(ElviTiaBuild::JOB + '.loaded', 'loaded')
UI.start_timer(2, false) { ElviTiaBuild.run }
