/*
 * Bundles a player's state, customization and a raw JSON item list together with the player name
 * and lobby code inherited from BaseDTO, so all of it travels as one serialized object.
 */
using FFSPeak.Network;

[System.Serializable]
public class ResumeDTO : BaseDTO
{
    public PlayerStateDTO PlayerState;
    public PlayerCustomizationDTO Customization;
    public Newtonsoft.Json.Linq.JToken Items;

    public ResumeDTO(string playerName, string lobbyCode, PlayerStateDTO playerState, PlayerCustomizationDTO customization, Newtonsoft.Json.Linq.JToken items)
    {
        PlayerName = playerName;
        LobbyCode = lobbyCode;
        PlayerState = playerState;
        Customization = customization;
        Items = items;
    }
}
