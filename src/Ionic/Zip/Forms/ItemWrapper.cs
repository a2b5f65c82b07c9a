/*
 * Sorts ListView rows by one column. SortableColumnHeader carries an ascending flag for its
 * column, and ItemWrapper pairs a row with a column index. The nested comparers order wrappers by
 * that column's subitem text, either as strings or as parsed integers. The flag passed to a
 * comparer's constructor flips the sign of every result it returns.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;


namespace Ionic.Zip.Forms
{
    public class SortableColumnHeader : System.Windows.Forms.ColumnHeader
    {
        public bool SortAscending;
        public SortableColumnHeader(string text)
        {
            Text = text;
            SortAscending = true;
        }
    }


    public class ItemWrapper
    {
        internal ListViewItem Item;
        internal int Column;
        public ItemWrapper(ListViewItem item, int column)
        {
            Item = item;
            Column = column;
        }

        public string Text
        {
            get
            {
                // SubItems index 0 is the item's own text, so Column 0 sorts by the first column.
                return Item.SubItems[Column].Text;
            }
        }

        public class StringComparer : System.Collections.Generic.IComparer<ItemWrapper>
        {
            private bool ascending;
            public StringComparer(bool asc)
            {
                ascending = asc;
            }

            public int Compare(ItemWrapper xItem, ItemWrapper yItem)
            {
                string x = xItem.Item.SubItems[ xItem.Column ].Text;
                string y = yItem.Item.SubItems[ yItem.Column ].Text;
                // string.CompareTo uses culture-sensitive comparison. Multiplying by -1 reverses
                // the order: "a" against "b" is negative when ascending and positive when
                // descending.
                return x.CompareTo(y) * (this.ascending ? 1 : -1);
            }
        }

        public class NumericComparer : System.Collections.Generic.IComparer<ItemWrapper>
        {
            private bool ascending;
            public NumericComparer(bool asc)
            {
                ascending = asc;
            }

            public int Compare(ItemWrapper xItem, ItemWrapper yItem)
            {
                int x = 0;
                int y = 0;
                // A text that fails to parse leaves its value, and any value not yet parsed, at 0.
                // If x's text is "abc", both stay 0 and the rows compare equal. If only y's text
                // fails, x keeps its parsed value.
                try {
                    x = int.Parse( xItem.Item.SubItems[ xItem.Column ].Text );
                    y = int.Parse( yItem.Item.SubItems[ yItem.Column ].Text );
                }
                catch { }
                // The sign of the difference gives the order. For 3 and 10 ascending the result is
                // -7, so 3 sorts before 10, which string order would reverse.
                return (x - y) * (this.ascending ? 1 : -1);
            }
        }

    }


}
