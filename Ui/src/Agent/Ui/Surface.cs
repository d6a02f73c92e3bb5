using System.Drawing.Drawing2D;

internal sealed class Surface : Panel
{
    public Color Fill { get; set; } = Color.White;

    public Surface()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        const int diameter = 16;
        // The 1-pixel border pen draws along the path edge, so stopping one pixel short keeps the
        // right and bottom edges from being clipped.
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = new GraphicsPath();
        // Four 90° arcs of 16 px diameter give 8 px corners, going clockwise from the top-left.
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        using var brush = new SolidBrush(Fill);
        using var border = new Pen(Color.FromArgb(225, 227, 233));
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.FillPath(brush, path);
        e.Graphics.DrawPath(border, path);
        // Calling the base last lets Paint handlers draw over the rounded fill.
        base.OnPaint(e);
    }
}
