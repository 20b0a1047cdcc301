/*
 * A pane with a settable title and a ZoomExtents command, hidden from COM clients.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;

namespace Quasalia.Controls.SciChart
{
    [ComVisible(false)]
    public interface IChildPane
    {
        string Title { get; set; }

        void ZoomExtents();
    }
}
