using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SpeedDoctor
{
/* A ListView tuned for smooth refresh: DoubleBuffered removes
   flicker, and clicking a column header sorts by that column.
   Add columns with Col("name", width). Give each row .Tag = the object you want
   back when it is selected, and give each SubItem a comparable Tag if you want
   numeric sorting. */
internal class FastList : ListView
{
    int sortCol = -1;
    bool sortAsc = true;

    public FastList()
    {
        DoubleBuffered = true;
        View = View.Details; FullRowSelect = true; HideSelection = false;
        BorderStyle = BorderStyle.FixedSingle;
        Font = Theme.Base;
        // A 1-pixel-wide image list only sets row height to 26 scaled pixels.
        var il = new ImageList(); il.ImageSize = new Size(1, Ui.S(26));
        SmallImageList = il;
    }
    public void Col(string name, int width, bool right = false)
    {
        Columns.Add(name, Ui.S(width), right ? HorizontalAlignment.Right : HorizontalAlignment.Left);
    }
    public void SortBy(int col, bool asc = true)
    {
        sortCol = col; sortAsc = asc;
        ListViewItemSorter = new Sorter(col, asc);
    }
    protected override void OnColumnClick(ColumnClickEventArgs e)
    {
        base.OnColumnClick(e);
        // Clicking the current column flips direction; a new right-aligned (numeric) column starts
        // descending, any other ascending.
        bool asc = e.Column == sortCol ? !sortAsc : Columns[e.Column].TextAlign != HorizontalAlignment.Right;
        SortBy(e.Column, asc);
    }
    /// <summary>
    /// Returns null when nothing is selected; with several selected, the first wins.
    /// </summary>
    public object SelectedTag { get { return SelectedItems.Count > 0 ? SelectedItems[0].Tag : null; } }

    class Sorter : IComparer
    {
        int col; bool asc;
        public Sorter(int c, bool a) { col = c; asc = a; }
        public int Compare(object x, object y)
        {
            var a = (ListViewItem)x; var b = (ListViewItem)y;
            // Rows lacking this column compare equal instead of throwing.
            if (col >= a.SubItems.Count || col >= b.SubItems.Count) return 0;
            var ta = a.SubItems[col].Tag as IComparable;
            var tb = b.SubItems[col].Tag;
            // Tag values are compared only when both exist and share a type; otherwise the visible
            // text decides, ignoring case.
            int r = ta != null && tb != null && ta.GetType() == tb.GetType()
                ? ta.CompareTo(tb)
                : String.Compare(a.SubItems[col].Text, b.SubItems[col].Text, StringComparison.CurrentCultureIgnoreCase);
            return asc ? r : -r;
        }
    }
}

static class ListHelp
{
    /* Set a comparable Tag on a sub item so it sorts by value not by text. */
    public static ListViewItem.ListViewSubItem Add(ListViewItem it, string text, IComparable sortValue)
    {
        var s = it.SubItems.Add(text);
        // Sorter reads this Tag, so numbers sort as numbers rather than as text.
        s.Tag = sortValue;
        return s;
    }
}
}
