namespace FFSPeak.UI
{
    /// <summary>
    /// Order of the player list; PlayerListUI.ToggleSortMode switches between the two.
    /// </summary>
    public enum SortMode
    {
        HeightDescending,
        NameAscending
    }
}
