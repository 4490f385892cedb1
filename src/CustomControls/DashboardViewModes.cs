namespace MelvaVex
{
    /// <summary>
    /// What a dashboard control shows: its grid, its graph, or both.
    /// </summary>
    public enum DASHBOARD_VIEW_MODES
    {
        GRID_VIEW,
        GRAPH_VIEW,
        FULL_VIEW
    }
}
