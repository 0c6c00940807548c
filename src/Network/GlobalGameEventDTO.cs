namespace FFSPeak.Network
{
    /// <summary>
    /// Global event DTO.
    /// </summary>
    [System.Serializable]
    public class GlobalGameEventDTO : GameEventDTO
    {
    }
}
