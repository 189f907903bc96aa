namespace BrasaZo
{
    /// <summary>
    /// Which side of its bar a DOM or volume-profile label sits on.
    /// </summary>
    internal enum ProjectedPanelLabelAnchor
    {
        Inside = 0,
        Outside = 1,
    }
}
