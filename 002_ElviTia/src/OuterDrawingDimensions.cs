namespace ElviTia;

public static class OuterDrawingDimensions
{
}
