/*
 * Tests project creation and reopening, checks on inputs and references, attaching revision files,
 * measurement answers under "From drawing" units, and the stale-stamp check on rename. The other
 * classes cover unit conversion and display text, kitchen validation and the launch readiness
 * report. Each test uses fresh temp folders.
 */
using System.Text.Json;

namespace ElviTia.Tests;

public class ProjectTests
{
    /// <summary>
    /// Writes a file of zero bytes with the requested name and length, so a test controls only the
    /// extension and the size that the validators see.
    /// </summary>
    static string Input(string folder, string name, int bytes = 8)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    [Fact]
    public void CreatedProjectReopensWithTheSameValues()
    {
        var source = Directory.CreateTempSubdirectory().FullName;
        var storage = Directory.CreateTempSubdirectory().FullName;
        // The padded name " Flat 4B " becomes the folder "Flat 4B". The input and the reference
        // end up stored as paths relative to that folder, as the assertion below shows.
        var created = Project.Create(storage, " Flat 4B ", Input(source, "plan.dwg"), [Input(source, "ref.png")]);
        created.Units = "Inches"; created.History.Add(new Revision { Run = "Runs/r1", Instruction = "Initial generation" });
        created.Save();
        var opened = Project.Open(Path.Combine(storage, "Flat 4B", Project.ManifestName));
        Assert.Equal(("Flat 4B", "Input/plan.dwg", "References/ref.png", "Inches", "Runs/r1"),
            (opened.Name, opened.Input, opened.References.Single(), opened.Units, opened.History.Single().Run));
        // Resolve turns a stored relative path back into one that points at the copied file on
        // disk.
        Assert.True(File.Exists(opened.Resolve(opened.References[0])));
        Assert.Equal(created.Updated, opened.Updated);
        // A second project with the same name in the same storage folder is refused with
        // IOException.
        Assert.Throws<IOException>(() => Project.Create(storage, "Flat 4B", Input(source, "plan.dwg"), []));
    }

    [Fact]
    public void ReferencesMustBeSmallImages()
    {
        var source = Directory.CreateTempSubdirectory().FullName;
        // A pdf is refused as a reference, and so is an image of zero bytes.
        Assert.Throws<InvalidDataException>(() => Project.ValidateReferences([Input(source, "brief.pdf")]));
        Assert.Throws<InvalidDataException>(() => Project.ValidateReferences([Input(source, "empty.jpg", 0)]));
    }

    [Fact]
    public void InputsAreLimitedBySizeForTheirKind()
    {
        var source = Directory.CreateTempSubdirectory().FullName;
        // Drawings of 11 MiB and a .max file of 26 MiB pass. An 11 MiB png fails, so images have a
        // lower size limit than these kinds.
        ProjectInputs.Validate(Input(source, "plan.dwg", 11 * 1024 * 1024));
        ProjectInputs.Validate(Input(source, "plan.dxf", 11 * 1024 * 1024));
        ProjectInputs.Validate(Input(source, "existing.max", 26 * 1024 * 1024));
        Assert.Throws<InvalidDataException>(() => ProjectInputs.Validate(Input(source, "plan.png", 11 * 1024 * 1024)));
        // The remaining cases are an empty file, an unsupported extension, and a missing path,
        // which raises FileNotFoundException instead of InvalidDataException.
        Assert.Throws<InvalidDataException>(() => ProjectInputs.Validate(Input(source, "brief.pdf", 0)));
        Assert.Throws<InvalidDataException>(() => ProjectInputs.Validate(Input(source, "model.skp")));
        Assert.Throws<FileNotFoundException>(() => ProjectInputs.Validate(Path.Combine(source, "missing.dwg")));
    }

    [Fact]
    public void AttachedFilesAreCopiedAndMakeThePreparedRevisionStale()
    {
        var source = Directory.CreateTempSubdirectory().FullName;
        var p = Project.Create(Directory.CreateTempSubdirectory().FullName, "Attach", Input(source, "plan.pdf"), []);
        p.PendingRun = "Runs/pending"; p.PendingRevision = "Add a sofa";
        // An image and a text file are both accepted as attachments and copied into the project.
        RevisionFiles.Add(p, [Input(source, "wall.jpg"), Input(source, "notes.txt")]);
        Assert.Equal(2, p.RevisionAttachments.Count(a => File.Exists(p.Resolve(a))));
        // A .max file is accepted as a project input but refused as a revision attachment.
        Assert.Throws<InvalidDataException>(() => RevisionFiles.Add(p, [Input(source, "existing.max")]));
        // By this point the prepared run and the revision instruction have both been emptied.
        Assert.Equal(("", ""), (p.PendingRun, p.PendingRevision));
        Assert.True(RevisionFiles.HasImages(p));
        Assert.Throws<InvalidDataException>(() => RevisionFiles.Add(p, [Input(source, "tool.exe")]));
        // The refused .exe adds nothing, so the count stays at the two files added earlier.
        Assert.Equal(2, p.RevisionAttachments.Count);
    }

    [Fact]
    public async Task AFromDrawingProjectsMeasurementAnswerTakesTheResolvedUnit()
    {
        var source = Directory.CreateTempSubdirectory().FullName;
        var p = Project.Create(Directory.CreateTempSubdirectory().FullName, "Measured", Input(source, "plan.png"), []);
        p.Units = "From drawing";
        // The stub reports a size in feet. The answer takes "Feet", the unit a "From drawing"
        // project with no run resolves to, and is stored under the input path.
        var answer = await Measurements.Ensure(p, p.Input, (_, _) => Task.FromResult<MeasurementInfo?>(new() { Feature = "Left wall", Size = "12 ft" }), default);
        Assert.Equal("Feet", answer.Units);
        Assert.Same(answer, p.Measurements[p.Input]);
    }

    [Fact]
    public void RenameRefusesAStaleUpdatedStamp()
    {
        var source = Directory.CreateTempSubdirectory().FullName;
        var p = Project.Create(Directory.CreateTempSubdirectory().FullName, "Villa", Input(source, "plan.pdf"), []);
        // Save returns the new Updated stamp. Passing the old stamp again throws IOException, and
        // the first rename survives on disk.
        var stamp = ProjectRename.Save(p.Manifest, "Villa 2", p.Updated);
        Assert.Throws<IOException>(() => ProjectRename.Save(p.Manifest, "Villa 3", p.Updated));
        var reopened = Project.Open(p.Manifest);
        Assert.Equal(("Villa 2", stamp), (reopened.Name, reopened.Updated));
    }
}

public class UnitsTests
{
    [Fact]
    public void RoomHeightsConvertBetweenUnits()
    {
        // The defaults converted for "Feet / Inches" are expected in inches: wall 120, lintel 84
        // and sill 24. The door position does not change.
        var inches = ProjectUnits.Convert(RoomSetup.Defaults(), "Feet / Inches");
        Assert.Equal(("Inches", 120.0, 84.0, 24.0), (inches.Units, inches.WallHeight!.Value, inches.LintelLevel!.Value, inches.SillLevel!.Value), new Tolerance());
        Assert.Equal("Closed", inches.DoorPosition);
    }

    [Fact]
    public void FromDrawingFollowsTheRunThenTheRoomSetup()
    {
        // "From drawing" resolves to "Feet" while there is no current run, and to the run's
        // OutputUnit once CurrentRun is set. "Feet / Inches" resolves to "Inches" either way.
        var p = new Project { Units = "From drawing", OutputUnit = "Meters" };
        Assert.Equal("Feet", ProjectUnits.ForProject(p));
        p.CurrentRun = "Runs/r1";
        Assert.Equal("Meters", ProjectUnits.ForProject(p));
        p.Units = "Feet / Inches";
        Assert.Equal("Inches", ProjectUnits.ForProject(p));
    }

    [Fact]
    public void MessagesShowMillimetresInTheProjectUnit()
    {
        // 900 mm ÷ 25.4 = 35.43, shown with the ″ sign, and the bracketed inch text is dropped. In
        // centimetres, each mm figure is divided by 10.
        Assert.Equal("Depth must be at most 35.43 ″.", ProjectUnitText.Convert("Depth must be at most 900 mm (up to 35.43 inches).", "Inches"));
        Assert.Equal("Cabinet dimensions: width 15–150, depth 15–90, height 15–300 centimeters.",
            ProjectUnitText.Convert("Cabinet dimensions: width 150–1500, depth 150–900, height 150–3000 mm.", "Centimeters"));
    }

    [Fact]
    public void EditBoxTextReadsBackAsTheSameLength()
    {
        // 900 mm is shown as "35.43" for "Feet / Inches". Read back, 35.43 × 25.4 = 899.922, which
        // equals 900 at zero decimal places.
        var text = DimensionDisplay.FromMillimeters(900, "Feet / Inches");
        Assert.Equal("35.43", text);
        Assert.Equal(900, RoomSetup.ParseHeight(text, "Feet / Inches", "Depth")!.Value * 25.4, 0);
    }

    /// <summary>
    /// Compares the doubles within 1e-9. GetHashCode returns 0 so two tuples that are equal within
    /// tolerance can never differ in hash.
    /// </summary>
    sealed class Tolerance : IEqualityComparer<(string, double, double, double)>
    {
        public bool Equals((string, double, double, double) a, (string, double, double, double) b) =>
            a.Item1 == b.Item1 && Math.Abs(a.Item2 - b.Item2) < 1e-9 && Math.Abs(a.Item3 - b.Item3) < 1e-9 && Math.Abs(a.Item4 - b.Item4) < 1e-9;
        public int GetHashCode((string, double, double, double) v) => 0;
    }
}

public class KitchenSettingsTests
{
    [Fact]
    public void DefaultsPassAndASetbackAsDeepAsTheCounterFails()
    {
        // The default kitchen settings pass. A base setback equal to the counter depth must fail.
        var kitchen = new KitchenConfiguration { Enabled = true };
        kitchen.Validate(RoomSetup.Defaults());
        kitchen.BaseSetback = kitchen.CounterDepth;
        Assert.Throws<InvalidDataException>(() => kitchen.Validate(RoomSetup.Defaults()));
    }
}

public class CommercialLaunchTests
{
    [Fact]
    public void ReportSaysTheBuildRoutesCustomersThroughTheBackend()
    {
        // SaveReport receives a folder path and returns the path of launch-readiness.json written
        // inside it.
        var path = CommercialLaunch.SaveReport(Path.Combine(Directory.CreateTempSubdirectory().FullName, "launch"));
        Assert.Equal("launch-readiness.json", Path.GetFileName(path));
        using var report = JsonDocument.Parse(File.ReadAllText(path));
        Assert.False(report.RootElement.GetProperty("customerActivationReady").GetBoolean());
        Assert.True(report.RootElement.GetProperty("plans").GetArrayLength() > 0);
        var build = report.RootElement.GetProperty("checks").EnumerateArray().Single(c => c.GetProperty("area").GetString() == "Build mode");
        Assert.Equal("Customer routing", build.GetProperty("state").GetString());
        // With no owner key configured, HasKey is false and RequireKey throws
        // InvalidOperationException.
        Assert.False(OwnerApi.HasKey);
        Assert.Throws<InvalidOperationException>(() => OwnerApi.RequireKey());
    }
}
