using System.Drawing;

namespace UVPaint.UI
{
    /// <summary>Marks a collapsible section the dock can manage — docked or
    /// floating as its own tool window.</summary>
    internal interface IDockable
    {
        /// <summary>
        /// Only getters: the dock reads section state but cannot change it through this interface.
        /// </summary>
        string Title { get; }
        int DockOrder { get; }
        bool Docked { get; }
        bool UserCollapsed { get; }
        SizeF BodySize { get; }
        PointF Anchor { get; }
        bool Dragging { get; }
    }
}
