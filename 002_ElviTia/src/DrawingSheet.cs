/*
 * Computes how much margin a sheet of lines and texts needs on each side, so content reaching past
 * the sheet edges still fits. Each side's margin is the farthest overhang of any line endpoint or
 * text extent past that edge, plus one LabelHeight of padding, and never less than LabelHeight.
 * Text extents come from DrawingLabelLayout.Bounds, which receives this sheet.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace ElviTia;

/// <summary>
/// A 2D vector drawing sheet of lines and texts. Text extents from <see
/// cref="DrawingLabelLayout"/> are incorporated into the sheet's margins so
/// that labels and graphics reaching past the sheet edges still fit.
/// </summary>
public sealed class DrawingSheet
{
    public String Title { get; set; } = "";
    public String Units { get; set; } = "";
    public Double Width { get; set; }
    public Double Height { get; set; }

    public Double LabelHeight
    {
        // With Width 900, Height 450 and TextSize 14, this gives 900 * 14 / 900 = 14.
        get { return Math.Max(Width, Height) * TextSize / 900.0; }
    }

    public Double LeftMargin
    {
        get
        {
            // Overhang past x = 0 is the negated coordinate, widened by half the text width. With
            // LabelHeight 14 and a line at X1 = -10, the result is max(14, 10 + 14) = 24. An empty
            // sheet gets 14.
            return Math.Max(LabelHeight, Texts.Select(t => -t.X + HalfX(t))
                .Concat(Lines.SelectMany(l => new[] { -l.X1, -l.X2 }))
                .DefaultIfEmpty(0.0).Max() + LabelHeight);
        }
    }
    public double RightMargin
    {
        get
        {
            return Math.Max(LabelHeight, Texts.Select(t => t.X - Width + HalfX(t))
                .Concat(Lines.SelectMany(l => new[] { l.X1 - Width, l.X2 - Width }))
                .DefaultIfEmpty(0.0).Max() + LabelHeight);
        }
    }
    public double TopMargin
    {
        get
        {
            // The top edge is y = Height, so points above it give positive overhang.
            return Math.Max(LabelHeight, Texts.Select(t => t.Y - Height + HalfY(t))
                .Concat(Lines.SelectMany(l => new[] { l.Y1 - Height, l.Y2 - Height }))
                .DefaultIfEmpty(0.0).Max() + LabelHeight);
        }
    }
    public double BottomMargin
    {
        get
        {
            return Math.Max(LabelHeight, Texts.Select(t => -t.Y + HalfY(t))
                .Concat(Lines.SelectMany(l => new[] { -l.Y1, -l.Y2 }))
                .DefaultIfEmpty(0.0).Max() + LabelHeight);
        }
    }
    public double Margin
    {
        get
        {
            // One uniform margin large enough for every side.
            return Math.Max(Math.Max(LeftMargin, RightMargin), Math.Max(TopMargin, BottomMargin));
        }
    }

    double HalfX(DrawingText t) { return DrawingLabelLayout.Bounds(this, t).Width / 2.0; }
    double HalfY(DrawingText t) { return DrawingLabelLayout.Bounds(this, t).Height / 2.0; }

    public List<DrawingLine> Lines { get; set; } = new List<DrawingLine>();
    public List<DrawingText> Texts { get; set; } = new List<DrawingText>();

    /// <summary>Text size used to scale labels to the sheet.</summary>
    public double TextSize { get; set; } = 14.0;
}
