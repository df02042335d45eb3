// Stand-in for the ZedGraph plotting library's control, which no package registry here serves.
// It draws the panes of its MasterPane and offers a right-click menu with the default-scale item.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZedGraph
{
    public class ZedGraphControl : UserControl
    {
        public enum ContextMenuObjectState
        {
            Background
        }

        public delegate void ContextMenuBuilderEventHandler(ZedGraphControl sender, ContextMenuStrip menuStrip, Point mousePt, ContextMenuObjectState objState);

        public event ContextMenuBuilderEventHandler ContextMenuBuilder;

        /// <summary>
        /// Never read here, as this stub has no zoom or pan; ZedGraph keeps all panes' x-axis
        /// ranges in step when it is set.
        /// </summary>
        public bool IsSynchronizeXAxes;

        public MasterPane MasterPane = new MasterPane();

        public ZedGraphControl()
        {
            MasterPane.Add(new GraphPane());
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        public GraphPane GraphPane
        {
            get { return MasterPane.PaneList[0]; }
        }

        public void AxisChange()
        {
            foreach (GraphPane pane in MasterPane.PaneList)
            {
                pane.AxisChange();
            }
        }

        public void RestoreScale(GraphPane pane)
        {
            pane.AxisChange();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            foreach (GraphPane pane in MasterPane.PaneList)
            {
                pane.draw(e.Graphics);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right)
            {
                showContextMenu(e.Location);
            }
        }

        /// <summary>
        /// Offers only Copy and Set Scale to Default before ContextMenuBuilder runs; ZedGraph's
        /// menu also has save, print and zoom items.
        /// </summary>
        internal ContextMenuStrip showContextMenu(Point mousePt)
        {
            ContextMenuStrip menu = new ContextMenuStrip();

            ToolStripMenuItem copyItem = new ToolStripMenuItem("Copy");
            copyItem.Tag = "copy";
            copyItem.Click += (sender, args) =>
            {
                using (Bitmap bitmap = new Bitmap(Width, Height))
                {
                    DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
                    Clipboard.SetImage(bitmap);
                }
            };
            menu.Items.Add(copyItem);

            ToolStripMenuItem defaultItem = new ToolStripMenuItem("Set Scale to Default");
            defaultItem.Tag = "set_default";
            defaultItem.Click += (sender, args) =>
            {
                foreach (GraphPane pane in MasterPane.PaneList)
                {
                    if (pane.Rect.Contains(mousePt))
                    {
                        RestoreScale(pane);
                    }
                }
            };
            menu.Items.Add(defaultItem);

            if (ContextMenuBuilder != null)
            {
                ContextMenuBuilder(this, menu, mousePt, ContextMenuObjectState.Background);
            }
            menu.Show(this, mousePt);
            return menu;
        }
    }
}
