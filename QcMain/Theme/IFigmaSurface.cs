/*
 * Lets a control expose the colour of its surface through one read-only property.
 */
using System.Drawing;

namespace QcMain.Theme
{
    public interface IFigmaSurface
    {
        Color SurfaceColor { get; }
    }
}
