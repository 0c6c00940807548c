/*
 * Converts the entity snapshot between the game-side EntityStateDTO and its generated protobuf
 * message, in both directions. ToProtobuf walks six collections (mobs, zombies with nested body
 * parts, bee swarms, beehives, wind zones and tornadoes), skips null entries and replaces null
 * strings with empty ones. FromProtobuf rebuilds fresh arrays in message order and leaves a
 * collection null when the message carries none. Both rely on private helpers that copy Unity
 * vectors and quaternions component by component, treating an absent protobuf vector or quaternion
 * as all zeros. The mapper holds no state, so its calls may come in any order.
 */
using UnityEngine;
using ProtoMobStateDTO = FFSPeak.Protocol.Protobuf.MobStateDTO;

namespace FFSPeak.Network
{
    internal static class MobStateProtobufMapper
    {
        /// <summary>
        /// Builds a new protobuf message from a snapshot. The header fields are copied first, then
        /// each collection is appended entry by entry, so the output lists keep source order minus
        /// any null entries.
        /// </summary>
        public static ProtoMobStateDTO ToProtobuf(EntityStateDTO source)
        {
            // A null snapshot yields an empty message (empty strings, zero timestamp, empty lists)
            // rather than null, so the caller can still serialize the result.
            if (source == null)
            {
                return new ProtoMobStateDTO();
            }

            // Null strings become empty because generated protobuf string setters do not accept
            // null. The receiving side therefore sees an empty string, not null, for a missing
            // name or lobby code.
            ProtoMobStateDTO destination = new ProtoMobStateDTO
            {
                PlayerName = source.PlayerName ?? string.Empty,
                Timestamp = source.Timestamp,
                LobbyCode = source.LobbyCode ?? string.Empty
            };

            // A null collection adds nothing, so on the wire it cannot be told apart from an empty
            // one.
            if (source.Mobs != null)
            {
                foreach (MobSyncEntry source_mob in source.Mobs)
                {
                    // Null entries are dropped rather than sent as defaults, so positions can
                    // shift: a source of [A, null, B] produces the two-element list [A, B].
                    if (source_mob == null)
                    {
                        continue;
                    }

                    destination.Mobs.Add(new FFSPeak.Protocol.Protobuf.MobSyncEntry
                    {
                        ViewId = source_mob.ViewId,
                        PrefabName = source_mob.PrefabName ?? string.Empty,
                        Position = ToProtoVector3(source_mob.Position),
                        Rotation = ToProtoQuaternion(source_mob.Rotation),
                        MobState = source_mob.MobState,
                        Active = source_mob.Active
                    });
                }
            }

            if (source.Zombies != null)
            {
                foreach (ZombieSyncEntry source_zombie in source.Zombies)
                {
                    if (source_zombie == null)
                    {
                        continue;
                    }

                    FFSPeak.Protocol.Protobuf.ZombieSyncEntry destination_zombie =
                        new FFSPeak.Protocol.Protobuf.ZombieSyncEntry
                        {
                            ViewId = source_zombie.ViewId,
                            Position = ToProtoVector3(source_zombie.Position),
                            Rotation = ToProtoQuaternion(source_zombie.Rotation),
                            ZombieState = source_zombie.ZombieState
                        };

                    // Body parts are nested inside each zombie entry and follow the same rules: a
                    // null list sends none, and null parts are skipped.
                    if (source_zombie.Bodyparts != null)
                    {
                        foreach (BodypartData source_bodypart in source_zombie.Bodyparts)
                        {
                            if (source_bodypart == null)
                            {
                                continue;
                            }

                            // The body part enum travels as its underlying int and FromProtobuf
                            // casts it back, so the enum's numeric values must match on both ends.
                            destination_zombie.Bodyparts.Add(new FFSPeak.Protocol.Protobuf.ZombieBodypartData
                            {
                                BodypartName = (int)source_bodypart.BodypartName,
                                Position = ToProtoVector3(source_bodypart.Position),
                                Rotation = ToProtoQuaternion(source_bodypart.Rotation)
                            });
                        }
                    }

                    destination.Zombies.Add(destination_zombie);
                }
            }

            if (source.BeeSwarms != null)
            {
                foreach (BeeSwarmSyncEntry source_beeswarm in source.BeeSwarms)
                {
                    if (source_beeswarm == null)
                    {
                        continue;
                    }

                    // Each swarm carries its hive's instance id, view id, position and enabled
                    // flag alongside the swarm's own pose and flags.
                    destination.BeeSwarms.Add(new FFSPeak.Protocol.Protobuf.BeeSwarmSyncEntry
                    {
                        ViewId = source_beeswarm.ViewId,
                        Position = ToProtoVector3(source_beeswarm.Position),
                        Rotation = ToProtoQuaternion(source_beeswarm.Rotation),
                        BeesAngry = source_beeswarm.BeesAngry,
                        Dispersing = source_beeswarm.Dispersing,
                        BeehiveInstanceId = source_beeswarm.BeehiveInstanceId,
                        BeehiveViewId = source_beeswarm.BeehiveViewId,
                        BeehivePosition = ToProtoVector3(source_beeswarm.BeehivePosition),
                        BeehiveEnabled = source_beeswarm.BeehiveEnabled
                    });
                }
            }

            if (source.Beehives != null)
            {
                foreach (BeehiveSyncEntry source_beehive in source.Beehives)
                {
                    if (source_beehive == null)
                    {
                        continue;
                    }

                    // Standalone hives send only an instance id and an enabled flag, with no
                    // position or rotation.
                    destination.Beehives.Add(new FFSPeak.Protocol.Protobuf.BeehiveSyncEntry
                    {
                        InstanceId = source_beehive.InstanceId,
                        Enabled = source_beehive.Enabled
                    });
                }
            }

            if (source.WindZones != null)
            {
                foreach (WindZoneSyncEntry source_windzone in source.WindZones)
                {
                    if (source_windzone == null)
                    {
                        continue;
                    }

                    // Wind zones send no position of their own. Direction and the storm visual's
                    // pose are the only vectors they carry.
                    destination.WindZones.Add(new FFSPeak.Protocol.Protobuf.WindZoneSyncEntry
                    {
                        ViewId = source_windzone.ViewId,
                        WindActive = source_windzone.WindActive,
                        WindIntensity = source_windzone.WindIntensity,
                        HasBeenActiveFor = source_windzone.HasBeenActiveFor,
                        StormWindFactor = source_windzone.StormWindFactor,
                        LocalPlayerInsideBounds = source_windzone.LocalPlayerInsideBounds,
                        WindDirection = ToProtoVector3(source_windzone.WindDirection),
                        StormVisualPosition = ToProtoVector3(source_windzone.StormVisualPosition),
                        StormVisualRotation = ToProtoQuaternion(source_windzone.StormVisualRotation)
                    });
                }
            }

            if (source.Tornadoes != null)
            {
                foreach (TornadoSyncEntry source_tornado in source.Tornadoes)
                {
                    if (source_tornado == null)
                    {
                        continue;
                    }

                    // Tornadoes send a position and a scale but no rotation, so the receiver gets
                    // no orientation for them.
                    destination.Tornadoes.Add(new FFSPeak.Protocol.Protobuf.TornadoSyncEntry
                    {
                        ViewId = source_tornado.ViewId,
                        Position = ToProtoVector3(source_tornado.Position),
                        Scale = source_tornado.Scale
                    });
                }
            }

            return destination;
        }

        /// <summary>
        /// Fills a snapshot from a protobuf message. When the caller passes an object, its scalar
        /// fields are overwritten in place, but every collection array is newly allocated or set to
        /// null on each call, so references to earlier arrays keep their old contents.
        /// </summary>
        public static EntityStateDTO FromProtobuf(ProtoMobStateDTO source, EntityStateDTO destination = null)
        {
            // The destination is created before the null-source check, so a null message still
            // returns a default snapshot rather than null.
            if (destination == null)
            {
                destination = new EntityStateDTO();
            }

            // With no message, the destination is returned untouched, so a reused object keeps
            // whatever values it already held.
            if (source == null)
            {
                return destination;
            }

            // Strings come straight from the message and are empty rather than null when the
            // sender had none.
            destination.PlayerName = source.PlayerName;
            destination.Timestamp = source.Timestamp;
            destination.LobbyCode = source.LobbyCode;

            // An absent or empty list maps to a null array, not an empty one. A message with zero
            // mobs leaves Mobs null, while three mobs produce a new array of length three, filled
            // index by index. Readers must null-check each array.
            destination.Mobs = source.Mobs?.Count > 0
                ? new MobSyncEntry[source.Mobs.Count]
                : null;

            if (destination.Mobs != null)
            {
                for (int mob_index = 0; mob_index < source.Mobs.Count; mob_index++)
                {
                    FFSPeak.Protocol.Protobuf.MobSyncEntry source_mob = source.Mobs[mob_index];
                    destination.Mobs[mob_index] = new MobSyncEntry
                    {
                        ViewId = source_mob.ViewId,
                        PrefabName = source_mob.PrefabName,
                        Position = ToUnityVector3(source_mob.Position),
                        Rotation = ToUnityQuaternion(source_mob.Rotation),
                        MobState = source_mob.MobState,
                        Active = source_mob.Active
                    };
                }
            }

            destination.Zombies = source.Zombies?.Count > 0
                ? new ZombieSyncEntry[source.Zombies.Count]
                : null;

            if (destination.Zombies != null)
            {
                for (int zombie_index = 0; zombie_index < source.Zombies.Count; zombie_index++)
                {
                    FFSPeak.Protocol.Protobuf.ZombieSyncEntry source_zombie = source.Zombies[zombie_index];
                    // The body part array is sized inside the initializer, so a zombie with no
                    // parts ends up with a null Bodyparts array, matching the outer collections.
                    ZombieSyncEntry destination_zombie = new ZombieSyncEntry
                    {
                        ViewId = source_zombie.ViewId,
                        Position = ToUnityVector3(source_zombie.Position),
                        Rotation = ToUnityQuaternion(source_zombie.Rotation),
                        ZombieState = source_zombie.ZombieState,
                        Bodyparts = source_zombie.Bodyparts?.Count > 0
                            ? new BodypartData[source_zombie.Bodyparts.Count]
                            : null
                    };

                    if (destination_zombie.Bodyparts != null)
                    {
                        for (int bodypart_index = 0; bodypart_index < source_zombie.Bodyparts.Count; bodypart_index++)
                        {
                            FFSPeak.Protocol.Protobuf.ZombieBodypartData source_bodypart = source_zombie.Bodyparts[bodypart_index];
                            // Casting an int to the enum does not validate it, so a number with no
                            // matching member passes through unchanged.
                            destination_zombie.Bodyparts[bodypart_index] = new BodypartData
                            {
                                BodypartName = (BodypartType)source_bodypart.BodypartName,
                                Position = ToUnityVector3(source_bodypart.Position),
                                Rotation = ToUnityQuaternion(source_bodypart.Rotation)
                            };
                        }
                    }

                    destination.Zombies[zombie_index] = destination_zombie;
                }
            }

            // Bee swarms, beehives, wind zones and tornadoes below repeat the mob pattern: null
            // when there are none, otherwise a new array in message order.
            destination.BeeSwarms = source.BeeSwarms?.Count > 0
                ? new BeeSwarmSyncEntry[source.BeeSwarms.Count]
                : null;

            if (destination.BeeSwarms != null)
            {
                for (int beeswarm_index = 0; beeswarm_index < source.BeeSwarms.Count; beeswarm_index++)
                {
                    FFSPeak.Protocol.Protobuf.BeeSwarmSyncEntry source_beeswarm = source.BeeSwarms[beeswarm_index];
                    destination.BeeSwarms[beeswarm_index] = new BeeSwarmSyncEntry
                    {
                        ViewId = source_beeswarm.ViewId,
                        Position = ToUnityVector3(source_beeswarm.Position),
                        Rotation = ToUnityQuaternion(source_beeswarm.Rotation),
                        BeesAngry = source_beeswarm.BeesAngry,
                        Dispersing = source_beeswarm.Dispersing,
                        BeehiveInstanceId = source_beeswarm.BeehiveInstanceId,
                        BeehiveViewId = source_beeswarm.BeehiveViewId,
                        BeehivePosition = ToUnityVector3(source_beeswarm.BeehivePosition),
                        BeehiveEnabled = source_beeswarm.BeehiveEnabled
                    };
                }
            }

            destination.Beehives = source.Beehives?.Count > 0
                ? new BeehiveSyncEntry[source.Beehives.Count]
                : null;

            if (destination.Beehives != null)
            {
                for (int beehive_index = 0; beehive_index < source.Beehives.Count; beehive_index++)
                {
                    FFSPeak.Protocol.Protobuf.BeehiveSyncEntry source_beehive = source.Beehives[beehive_index];
                    destination.Beehives[beehive_index] = new BeehiveSyncEntry
                    {
                        InstanceId = source_beehive.InstanceId,
                        Enabled = source_beehive.Enabled
                    };
                }
            }

            destination.WindZones = source.WindZones?.Count > 0
                ? new WindZoneSyncEntry[source.WindZones.Count]
                : null;

            if (destination.WindZones != null)
            {
                for (int windzone_index = 0; windzone_index < source.WindZones.Count; windzone_index++)
                {
                    FFSPeak.Protocol.Protobuf.WindZoneSyncEntry source_windzone = source.WindZones[windzone_index];
                    destination.WindZones[windzone_index] = new WindZoneSyncEntry
                    {
                        ViewId = source_windzone.ViewId,
                        WindActive = source_windzone.WindActive,
                        WindIntensity = source_windzone.WindIntensity,
                        HasBeenActiveFor = source_windzone.HasBeenActiveFor,
                        StormWindFactor = source_windzone.StormWindFactor,
                        LocalPlayerInsideBounds = source_windzone.LocalPlayerInsideBounds,
                        WindDirection = ToUnityVector3(source_windzone.WindDirection),
                        StormVisualPosition = ToUnityVector3(source_windzone.StormVisualPosition),
                        StormVisualRotation = ToUnityQuaternion(source_windzone.StormVisualRotation)
                    };
                }
            }

            destination.Tornadoes = source.Tornadoes?.Count > 0
                ? new TornadoSyncEntry[source.Tornadoes.Count]
                : null;

            if (destination.Tornadoes != null)
            {
                for (int tornado_index = 0; tornado_index < source.Tornadoes.Count; tornado_index++)
                {
                    FFSPeak.Protocol.Protobuf.TornadoSyncEntry source_tornado = source.Tornadoes[tornado_index];
                    destination.Tornadoes[tornado_index] = new TornadoSyncEntry
                    {
                        ViewId = source_tornado.ViewId,
                        Position = ToUnityVector3(source_tornado.Position),
                        Scale = source_tornado.Scale
                    };
                }
            }

            return destination;
        }

        /// <summary>
        /// Copies the three components one to one, with no rounding or scaling.
        /// </summary>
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

        /// <summary>
        /// An unset protobuf submessage reads as null. It is mapped to the origin, so a missing
        /// position or direction does not throw.
        /// </summary>
        private static UnityEngine.Vector3 ToUnityVector3(FFSPeak.Protocol.Protobuf.Vector3 value)
        {
            if (value == null)
            {
                return UnityEngine.Vector3.zero;
            }

            return new UnityEngine.Vector3(value.X, value.Y, value.Z);
        }

        /// <summary>
        /// A missing quaternion becomes default(Quaternion), whose four components are all zero.
        /// This differs from Quaternion.identity, which is (0,0,0,1).
        /// </summary>
        private static UnityEngine.Quaternion ToUnityQuaternion(FFSPeak.Protocol.Protobuf.Quaternion value)
        {
            if (value == null)
            {
                return default(UnityEngine.Quaternion);
            }

            return new UnityEngine.Quaternion(value.X, value.Y, value.Z, value.W);
        }
    }
}
