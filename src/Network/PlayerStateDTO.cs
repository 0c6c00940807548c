/*
 * Defines the per-frame player snapshot sent and received over the network: position, rotation,
 * velocity, progress fields, per-bodypart poses and a CharacterSync block of movement and status
 * values. CharacterSync is filled in two halves: one From copies the game's sync struct, and the
 * other reads live Character data, including a private field via reflection. CopyFrom deep-copies
 * a snapshot into an existing instance while reusing its dictionary and arrays, which suits the
 * pooled observer DTOs. ShallowCopy instead allocates a new one that shares the CharacterSync
 * object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Unity.Mathematics;
using UnityEngine;

#pragma warning disable CS0618 // NetworkManager isn't deprecated but leave this here just in case

namespace FFSPeak.Network;

[Serializable]
public class BodypartData
{
    public BodypartType BodypartName;
    public Vector3 Position;
    public Quaternion Rotation;
    
    /// <summary>
    /// Needed by CopyBodyparts to pre-fill arrays and by serializers that build objects before
    /// setting fields.
    /// </summary>
    public BodypartData(){}

    public BodypartData(BodypartType name, Vector3 position, Quaternion rotation)
    {
        BodypartName = name;
        Position = position;
        Rotation = rotation;
    }
}

[Serializable]
public class CharacterSync
{
    public float3 averageVelocity;
    public float3 climbPos;
    public float extraStammina;
    public float3 hipLocation;
    public float isChargingThrow;
    public bool isClimbing;
    public bool isGrounded;
    public float2 lookValues;
    public Vector2 movementInput;
    public bool ropeClimbing;
    public float ropePercent;
    public float sinceGrounded;
    public float spectateZoom;
    public bool sprintIsPressed;
    public float stammina;
    public bool isSkeleton;
    public bool isInvincible;
    public float maxStammina;
    public float statusSum;
    public float[] statuses;
    public bool isDead;
    public bool infiniteStam;
    public int petrify;
    
    /// <summary>
    /// Fills only movement, climbing, rope and stamina fields; status, death and invincibility
    /// values come from From(Character), so both calls are needed for a full sync. The game's
    /// isSprinting lands in sprintIsPressed.
    /// </summary>
    public void From(CharacterSyncData characterSyncData)
    {
        hipLocation = characterSyncData.hipLocation;
        lookValues = characterSyncData.lookValues;
        movementInput = characterSyncData.movementInput;
        sprintIsPressed = characterSyncData.isSprinting;
        sinceGrounded = characterSyncData.sinceGrounded;
        ropeClimbing = characterSyncData.ropeClimbing;
        ropePercent = characterSyncData.ropePercent;
        averageVelocity = characterSyncData.averageVelocity;
        isClimbing = characterSyncData.isClimbing;
        isGrounded = characterSyncData.isGrounded;
        climbPos = characterSyncData.climbPos;
        stammina = characterSyncData.stammina;
        extraStammina = characterSyncData.extraStammina;
        spectateZoom = characterSyncData.spectateZoom;
        isChargingThrow = characterSyncData.isChargingThrow;
    }

    /// <summary>
    /// Looked up once per type; the private isInvincible field of CharacterData is read by
    /// reflection and unboxed, so the field must exist and be a bool.
    /// </summary>
    private static FieldInfo IsInvincibleField = typeof(CharacterData).GetField("isInvincible", BindingFlags.NonPublic | BindingFlags.Instance);
    public void From(Character character)
    {
        isInvincible = (bool)IsInvincibleField.GetValue(character.data);
        maxStammina = character.GetMaxStamina();
        statusSum = character.refs.afflictions.statusSum;
        statuses = character.refs.afflictions.currentStatuses;
        isDead = character.data.dead;
        isSkeleton = character.data.isSkeleton;
        infiniteStam = character.infiniteStam;
        petrify = character.data.petrifyAmount;
    }
}

[Serializable]
public class PlayerStateDTO : BaseDTO
{
    public BodypartData[] Bodyparts;
    /// <summary>
    /// Static, so it is shared by every instance and untouched by CopyFrom, ShallowCopy and the
    /// pool reset.
    /// </summary>
    public static BodypartType[] BodypartsToSync;
    public float MaxHeight;
    public Vector3 Position;
    public Quaternion Rotation;
    public Vector3 Velocity;
    public int LastCheckpoint;
    public bool IsFinished;
    /// <summary>
    /// Initialized inline so a new DTO always has a sync block; CopyFrom and the pool recreate it
    /// if it was nulled.
    /// </summary>
    public CharacterSync CharacterSyncData = new CharacterSync();
    
    public Dictionary<int, float> LavaHeights = new Dictionary<int, float>();

    public PlayerStateDTO()
    {
    }

    /// <summary>
    /// Overwrites every instance field from source, copying values into this object's own
    /// containers instead of adopting source's objects, so source can be recycled afterwards. A
    /// null source leaves this object unchanged.
    /// </summary>
    public void CopyFrom(PlayerStateDTO source, float timestampOffset)
    {
        if (source == null)
        {
            return;
        }

        PlayerName = source.PlayerName;
        LevelName = source.LevelName;
        MaxHeight = source.MaxHeight;
        Position = source.Position;
        Rotation = source.Rotation;
        Velocity = source.Velocity;
        LastCheckpoint = source.LastCheckpoint;
        IsFinished = source.IsFinished;

        // Clearing first drops keys missing from source, e.g. keys {1,2} here and {2} in source
        // leave only {2}.
        LavaHeights.Clear();
        foreach (var entry in source.LavaHeights)
        {
            LavaHeights[entry.Key] = entry.Value;
        }

        // Shifts the timestamp, e.g. source 12.5 with offset 0.25 stores 12.75.
        Timestamp = source.Timestamp + timestampOffset;

        // CopyCharacterSync does nothing with a null destination, so this makes sure the values
        // are actually copied.
        if (CharacterSyncData == null)
        {
            CharacterSyncData = new CharacterSync();
        }

        CopyCharacterSync(source.CharacterSyncData, CharacterSyncData);
        CopyBodyparts(source.Bodyparts);
    }

    /// <summary>
    /// A null source becomes an empty array. The array is reallocated only when the length differs:
    /// e.g. 18 into 18 reuses all 18 objects, while 20 into 18 builds 20 fresh ones. Null source
    /// entries become the default name and pose.
    /// </summary>
    private void CopyBodyparts(BodypartData[] sourceBodyparts)
    {
        if (sourceBodyparts == null)
        {
            Bodyparts = Array.Empty<BodypartData>();
            return;
        }

        if (Bodyparts == null || Bodyparts.Length != sourceBodyparts.Length)
        {
            Bodyparts = new BodypartData[sourceBodyparts.Length];
            for (int i = 0; i < sourceBodyparts.Length; i++)
            {
                Bodyparts[i] = new BodypartData();
            }
        }

        for (int i = 0; i < sourceBodyparts.Length; i++)
        {
            var sourceBodypart = sourceBodyparts[i];
            var destinationBodypart = Bodyparts[i];

            if (sourceBodypart == null)
            {
                destinationBodypart.BodypartName = default;
                destinationBodypart.Position = default;
                destinationBodypart.Rotation = default;
                continue;
            }

            destinationBodypart.BodypartName = sourceBodypart.BodypartName;
            destinationBodypart.Position = sourceBodypart.Position;
            destinationBodypart.Rotation = sourceBodypart.Rotation;
        }
    }

    /// <summary>
    /// Copies every field by value. statuses is copied element by element into destination's own
    /// array, which is reallocated only on a length change, and a null source array becomes empty.
    /// </summary>
    private static void CopyCharacterSync(CharacterSync source, CharacterSync destination)
    {
        if (source == null || destination == null)
        {
            return;
        }

        destination.averageVelocity = source.averageVelocity;
        destination.climbPos = source.climbPos;
        destination.extraStammina = source.extraStammina;
        destination.hipLocation = source.hipLocation;
        destination.isChargingThrow = source.isChargingThrow;
        destination.isClimbing = source.isClimbing;
        destination.isGrounded = source.isGrounded;
        destination.lookValues = source.lookValues;
        destination.movementInput = source.movementInput;
        destination.ropeClimbing = source.ropeClimbing;
        destination.ropePercent = source.ropePercent;
        destination.sinceGrounded = source.sinceGrounded;
        destination.spectateZoom = source.spectateZoom;
        destination.sprintIsPressed = source.sprintIsPressed;
        destination.stammina = source.stammina;
        destination.isSkeleton = source.isSkeleton;
        destination.isInvincible = source.isInvincible;
        destination.maxStammina = source.maxStammina;
        destination.statusSum = source.statusSum;
        destination.isDead = source.isDead;
        destination.infiniteStam = source.infiniteStam;
        destination.petrify = source.petrify;

        var sourceStatuses = source.statuses;
        if (sourceStatuses == null)
        {
            destination.statuses = Array.Empty<float>();
        }
        else
        {
            if (destination.statuses == null || destination.statuses.Length != sourceStatuses.Length)
            {
                destination.statuses = new float[sourceStatuses.Length];
            }

            Array.Copy(sourceStatuses, destination.statuses, sourceStatuses.Length);
        }
    }

    /// <summary>
    /// Position, dictionary and body parts are new objects, but CharacterSyncData is the same
    /// reference, so changing sync values on either DTO affects both. A null Bodyparts stays null
    /// in the copy.
    /// </summary>
    public PlayerStateDTO ShallowCopy()
    {
        var copy = new PlayerStateDTO
        {
            PlayerName = PlayerName,
            Position = Position,
            Rotation = Rotation,
            Velocity = Velocity,
            MaxHeight = MaxHeight,
            Timestamp = Timestamp,
            LastCheckpoint = LastCheckpoint,
            IsFinished = IsFinished,
            LavaHeights = new Dictionary<int, float>(LavaHeights),
            CharacterSyncData = CharacterSyncData,
            LevelName = this.LevelName
        };

        if (Bodyparts != null)
        {
            copy.Bodyparts = new BodypartData[Bodyparts.Length];
            for (int i = 0; i < Bodyparts.Length; i++)
            {
                copy.Bodyparts[i] = new BodypartData(Bodyparts[i].BodypartName,
                    Bodyparts[i].Position, Bodyparts[i].Rotation);
            }
        }

        return copy;
    }
}
