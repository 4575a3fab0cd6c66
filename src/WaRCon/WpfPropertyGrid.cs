/*
 * Hosts a Windows Forms PropertyGrid inside a WindowsFormsHost so a WPF window can show it;
 * SelectedObject reads and writes the hosted grid's own property.
 */
using System.Windows.Forms.Integration;

namespace System.Windows.Controls
{
    /// <summary>
    /// Windows Forms' PropertyGrid, hosted in WPF.
    /// </summary>
    public sealed class WpfPropertyGrid : WindowsFormsHost
    {
        private readonly System.Windows.Forms.PropertyGrid grid = new System.Windows.Forms.PropertyGrid();

        public WpfPropertyGrid()
        {
            Child = grid;
        }

        public object SelectedObject
        {
            get { return grid.SelectedObject; }
            set { grid.SelectedObject = value; }
        }
    }
}
