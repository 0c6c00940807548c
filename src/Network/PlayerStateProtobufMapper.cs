/*
 * Converts a player's state between the game-side PlayerStateDTO and its protobuf message,
 * covering pose, velocity, lava heights, per-body-part poses and the nested character sync block.
 * ToProtobuf always builds a new message and fills in missing strings and a missing sync block
 * with defaults. FromProtobuf writes into an existing DTO when one is given, and reuses its body
 * part, status and sync objects where the sizes match, which limits allocation on repeated
 * updates. Overloaded helpers handle both Unity and Unity.Mathematics vector types and map absent
 * protobuf vectors to zero.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using ProtoPlayerStateDTO = FFSPeak.Protocol.Protobuf.PlayerStateDTO;

namespace FFSPeak.Network
{
    internal static class PlayerStateProtobufMapper
    {
        /// <summary>
        /// A null state maps to an empty message instead of null. Otherwise the scalars, pose and
        /// sync block are set in the initializer, and the map and list are filled after it.
        /// </summary>
        public static ProtoPlayerStateDTO ToProtobuf(PlayerStateDTO source)
        {
            if (source == null)
            {
                return new ProtoPlayerStateDTO();
            }

            // PlayerName, LevelName and LobbyCode fall back to empty strings because generated
            // protobuf string setters do not accept null.
            ProtoPlayerStateDTO destination = new ProtoPlayerStateDTO
            {
                PlayerName = source.PlayerName ?? string.Empty,
                LevelName = source.LevelName ?? string.Empty,
                Timestamp = source.Timestamp,
                MaxHeight = source.MaxHeight,
                Position = ToProtoVector3(source.Position),
                Rotation = ToProtoQuaternion(source.Rotation),
                Velocity = ToProtoVector3(source.Velocity),
                LastCheckpoint = source.LastCheckpoint,
                IsFinished = source.IsFinished,
                CharacterSyncData = ToProtoCharacterSync(source.CharacterSyncData),
                LobbyCode = source.LobbyCode ?? string.Empty
            };

            // Lava heights are copied key by key into the protobuf map. A null dictionary sends an
            // empty map.
            if (source.LavaHeights != null)
            {
                foreach (KeyValuePair<int, float> entry in source.LavaHeights)
                {
                    destination.LavaHeights[entry.Key] = entry.Value;
                }
            }

            // Null body parts are skipped, so the received array can be shorter than the sent one,
            // and indices need not line up.
            if (source.Bodyparts != null)
            {
                foreach (BodypartData source_bodypart in source.Bodyparts)
                {
                    if (source_bodypart == null)
                    {
                        continue;
                    }

                    destination.Bodyparts.Add(new FFSPeak.Protocol.Protobuf.BodypartData
                    {
                        BodypartName = (int)source_bodypart.BodypartName,
                        Position = ToProtoVector3(source_bodypart.Position),
                        Rotation = ToProtoQuaternion(source_bodypart.Rotation)
                    });
                }
            }

            return destination;
        }

        /// <summary>
        /// Overwrites the given DTO, or a new one, from a message. Unlike the mob mapper, an empty
        /// body part list becomes an empty array rather than null. Existing arrays and element
        /// objects are reused when the count matches, so readers holding the old array see it
        /// updated in place.
        /// </summary>
        public static PlayerStateDTO FromProtobuf(ProtoPlayerStateDTO source, PlayerStateDTO destination = null)
        {
            if (destination == null)
            {
                destination = new PlayerStateDTO();
            }

            if (source == null)
            {
                return destination;
            }

            destination.PlayerName = source.PlayerName;
            destination.LevelName = source.LevelName;
            destination.Timestamp = source.Timestamp;
            destination.MaxHeight = source.MaxHeight;
            destination.Position = ToUnityVector3(source.Position);
            destination.Rotation = ToUnityQuaternion(source.Rotation);
            destination.Velocity = ToUnityVector3(source.Velocity);
            destination.LastCheckpoint = source.LastCheckpoint;
            destination.IsFinished = source.IsFinished;

            // Clearing first drops heights the new message lacks. The destination's LavaHeights
            // dictionary is used without a null check, so it must already exist.
            destination.LavaHeights.Clear();
            foreach (KeyValuePair<int, float> entry in source.LavaHeights)
            {
                destination.LavaHeights[entry.Key] = entry.Value;
            }

            destination.LobbyCode = source.LobbyCode;

            // The sync object is created once and then updated in place on later calls, so
            // references to it stay valid across updates.
            if (destination.CharacterSyncData == null)
            {
                destination.CharacterSyncData = new CharacterSync();
            }
            FromProtoCharacterSync(source.CharacterSyncData, destination.CharacterSyncData);

            // With no body parts, the array is replaced by the shared empty array and the method
            // returns early, skipping the reuse logic below.
            if (source.Bodyparts == null || source.Bodyparts.Count == 0)
            {
                destination.Bodyparts = Array.Empty<BodypartData>();
                return destination;
            }

            // The array is reallocated only when the size changes. Receiving 12 parts twice reuses
            // the same array, but 12 and then 10 allocates a new 10-element array and drops the
            // old element objects.
            if (destination.Bodyparts == null || destination.Bodyparts.Length != source.Bodyparts.Count)
            {
                destination.Bodyparts = new BodypartData[source.Bodyparts.Count];
            }

            for (int bodypart_index = 0; bodypart_index < source.Bodyparts.Count; bodypart_index++)
            {
                FFSPeak.Protocol.Protobuf.BodypartData source_bodypart = source.Bodyparts[bodypart_index];
                // Slots in a new array start null, so each missing element is created before its
                // fields are written.
                if (destination.Bodyparts[bodypart_index] == null)
                {
                    destination.Bodyparts[bodypart_index] = new BodypartData();
                }

                destination.Bodyparts[bodypart_index].BodypartName = (BodypartType)source_bodypart.BodypartName;
                destination.Bodyparts[bodypart_index].Position = ToUnityVector3(source_bodypart.Position);
                destination.Bodyparts[bodypart_index].Rotation = ToUnityQuaternion(source_bodypart.Rotation);
            }

            return destination;
        }

        /// <summary>
        /// A null sync block is replaced by a default one, so the message always carries a
        /// CharacterSync. Statuses are added after the initializer because the generated repeated
        /// field has no setter.
        /// </summary>
        private static FFSPeak.Protocol.Protobuf.CharacterSync ToProtoCharacterSync(CharacterSync sync)
        {
            if (sync == null)
            {
                sync = new CharacterSync();
            }

            FFSPeak.Protocol.Protobuf.CharacterSync destination =
                new FFSPeak.Protocol.Protobuf.CharacterSync
                {
                    AverageVelocity = ToProtoVector3(sync.averageVelocity),
                    ClimbPos = ToProtoVector3(sync.climbPos),
                    ExtraStammina = sync.extraStammina,
                    HipLocation = ToProtoVector3(sync.hipLocation),
                    IsChargingThrow = sync.isChargingThrow,
                    IsClimbing = sync.isClimbing,
                    IsGrounded = sync.isGrounded,
                    LookValues = ToProtoVector2(sync.lookValues),
                    MovementInput = ToProtoVector2(sync.movementInput),
                    RopeClimbing = sync.ropeClimbing,
                    RopePercent = sync.ropePercent,
                    SinceGrounded = sync.sinceGrounded,
                    SpectateZoom = sync.spectateZoom,
                    SprintIsPressed = sync.sprintIsPressed,
                    Stammina = sync.stammina,
                    IsSkeleton = sync.isSkeleton,
                    IsInvincible = sync.isInvincible,
                    MaxStammina = sync.maxStammina,
                    StatusSum = sync.statusSum,
                    IsDead = sync.isDead,
                    InfiniteStam = sync.infiniteStam,
                    Petrify = sync.petrify
                };

            if (sync.statuses != null)
            {
                foreach (float status in sync.statuses)
                {
                    destination.Statuses.Add(status);
                }
            }

            return destination;
        }

        /// <summary>
        /// Copies every sync field into an existing object instead of returning a new one. A null
        /// destination is ignored. A null source clears only statuses and leaves all other fields
        /// with their previous values.
        /// </summary>
        private static void FromProtoCharacterSync(
            FFSPeak.Protocol.Protobuf.CharacterSync source,
            CharacterSync destination)
        {
            if (destination == null)
            {
                return;
            }

            if (source == null)
            {
                destination.statuses = Array.Empty<float>();
                return;
            }

            destination.averageVelocity = ToFloat3(source.AverageVelocity);
            destination.climbPos = ToFloat3(source.ClimbPos);
            destination.extraStammina = source.ExtraStammina;
            destination.hipLocation = ToFloat3(source.HipLocation);
            destination.isChargingThrow = source.IsChargingThrow;
            destination.isClimbing = source.IsClimbing;
            destination.isGrounded = source.IsGrounded;
            destination.lookValues = ToFloat2(source.LookValues);
            destination.movementInput = ToUnityVector2(source.MovementInput);
            destination.ropeClimbing = source.RopeClimbing;
            destination.ropePercent = source.RopePercent;
            destination.sinceGrounded = source.SinceGrounded;
            destination.spectateZoom = source.SpectateZoom;
            destination.sprintIsPressed = source.SprintIsPressed;
            destination.stammina = source.Stammina;
            destination.isSkeleton = source.IsSkeleton;
            destination.isInvincible = source.IsInvincible;
            destination.maxStammina = source.MaxStammina;
            destination.statusSum = source.StatusSum;
            destination.isDead = source.IsDead;
            destination.infiniteStam = source.InfiniteStam;
            destination.petrify = source.Petrify;

            // Statuses follow the body part rule: an empty list maps to the shared empty array, a
            // matching length reuses the array, and any other length allocates a new one before
            // copying element by element.
            if (source.Statuses == null || source.Statuses.Count == 0)
            {
                destination.statuses = Array.Empty<float>();
                return;
            }

            if (destination.statuses == null || destination.statuses.Length != source.Statuses.Count)
            {
                destination.statuses = new float[source.Statuses.Count];
            }

            for (int status_index = 0; status_index < source.Statuses.Count; status_index++)
            {
                destination.statuses[status_index] = source.Statuses[status_index];
            }
        }

        /// <summary>
        /// There are two Vector2 overloads because the sync block stores lookValues as float2 and
        /// movementInput as UnityEngine.Vector2.
        /// </summary>
        private static FFSPeak.Protocol.Protobuf.Vector2 ToProtoVector2(float2 value)
        {
            return new FFSPeak.Protocol.Protobuf.Vector2
            {
                X = value.x,
                Y = value.y
            };
        }

        private static FFSPeak.Protocol.Protobuf.Vector2 ToProtoVector2(UnityEngine.Vector2 value)
        {
            return new FFSPeak.Protocol.Protobuf.Vector2
            {
                X = value.x,
                Y = value.y
            };
        }

        /// <summary>
        /// The float3 overload serves the sync block's averageVelocity, climbPos and hipLocation.
        /// The Vector3 overload serves the pose fields.
        /// </summary>
        private static FFSPeak.Protocol.Protobuf.Vector3 ToProtoVector3(float3 value)
        {
            return new FFSPeak.Protocol.Protobuf.Vector3
            {
                X = value.x,
                Y = value.y,
                Z = value.z
            };
        }

        private static FFSPeak.Protocol.Protobuf.Vector3 ToProtoVector3(UnityEngine.Vector3 value)
        {
            return new FFSPeak.Protocol.Protobuf.Vector3
            {
                X = value.x,
                Y = value.y,
                Z = value.z
            };
        }

        private static FFSPeak.Protocol.Protobuf.Quaternion ToProtoQuaternion(UnityEngine.Quaternion value)
        {
            return new FFSPeak.Protocol.Protobuf.Quaternion
            {
                X = value.x,
                Y = value.y,
                Z = value.z,
                W = value.w
            };
        }

        private static UnityEngine.Vector2 ToUnityVector2(FFSPeak.Protocol.Protobuf.Vector2 value)
        {
            if (value == null)
            {
                return UnityEngine.Vector2.zero;
            }

            return new UnityEngine.Vector2(value.X, value.Y);
        }

        private static UnityEngine.Vector3 ToUnityVector3(FFSPeak.Protocol.Protobuf.Vector3 value)
        {
            if (value == null)
            {
                return UnityEngine.Vector3.zero;
            }

            return new UnityEngine.Vector3(value.X, value.Y, value.Z);
        }

        /// <summary>
        /// An absent quaternion becomes all zeros, not identity.
        /// </summary>
        private static UnityEngine.Quaternion ToUnityQuaternion(FFSPeak.Protocol.Protobuf.Quaternion value)
        {
            if (value == null)
            {
                return default(UnityEngine.Quaternion);
            }

            return new UnityEngine.Quaternion(value.X, value.Y, value.Z, value.W);
        }


        /// <summary>
        /// ToFloat2 and ToFloat3 return zero vectors for absent messages, matching the Unity
        /// conversions above.
        /// </summary>
        private static float2 ToFloat2(FFSPeak.Protocol.Protobuf.Vector2 value)
        {
            if (value == null)
            {
                return new float2();
            }

            return new float2(value.X, value.Y);
        }

        private static float3 ToFloat3(FFSPeak.Protocol.Protobuf.Vector3 value)
        {
            if (value == null)
            {
                return new float3();
            }

            return new float3(value.X, value.Y, value.Z);
        }
    }
}
