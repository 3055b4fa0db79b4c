/*
 * Owner-draws each row at the font height plus 6, filling the highlighted dropdown row with
 * Theme.Hover and the others with Theme.Surface, then draws the item text in Theme.Text with a
 * 4-pixel inset.
 */
namespace NetworkSpeedMonitor.UI;

/// <summary>Öğeleri tema renkleriyle kendisi çizen açılır liste; seçili satır Hover zeminde.</summary>
public sealed class ThemedComboBox : ComboBox
{
    public ThemedComboBox()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        FlatStyle = FlatStyle.Flat;
        Font = Theme.Body;
        ItemHeight = Font.Height + 6;
        BackColor = Theme.Surface;
        ForeColor = Theme.Text;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0) return;
        // The edit part also reports Selected, so excluding ComboBoxEdit keeps the closed box on
        // the surface colour.
        bool selected = (e.State & DrawItemState.Selected) != 0 && (e.State & DrawItemState.ComboBoxEdit) == 0;
        using (var b = new SolidBrush(selected ? Theme.Hover : Theme.Surface))
            e.Graphics.FillRectangle(b, e.Bounds);
        var r = new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 4, e.Bounds.Height);
        TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, r, Theme.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}
