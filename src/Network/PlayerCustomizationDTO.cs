/*
 * Pairs a player's name with their character customization data.
 */
using System;

namespace FFSPeak.Network;

[Serializable]
public class PlayerCustomizationDTO
{
    public CharacterCustomizationData Customization;
    public string PlayerName;
}
