/*
 * Checks that PanoramaView.Validate accepts a view with yaw −270 and pitch 89, and throws
 * InvalidDataException for a blank room id, an X of 100,001, a NaN pitch or a pitch of exactly 90.
 */
using ElviTia;

public class PanoramaViewTests
{
    [Fact]
    public void ValidateAcceptsALevelViewAndRejectsBlankRoomsFarOffsetsAndSteepPitch()
    {
        new PanoramaView { RoomId = "living", X = 1200, Y = -800, Yaw = -270, Pitch = 89 }.Validate();
        Assert.Throws<InvalidDataException>(() => new PanoramaView { RoomId = " " }.Validate());
        Assert.Throws<InvalidDataException>(() => new PanoramaView { RoomId = "living", X = 100_001 }.Validate());
        // NaN must be refused explicitly, because every ordinary range comparison with NaN is
        // false.
        Assert.Throws<InvalidDataException>(() => new PanoramaView { RoomId = "living", Pitch = double.NaN }.Validate());
        Assert.Throws<InvalidDataException>(() => new PanoramaView { RoomId = "living", Pitch = 90 }.Validate());
    }
}
