/*
 * Turns the game's entity snapshot into a batch of typed, keyed protobuf records, and turns a
 * received batch back into a snapshot. Capture walks each nullable category of the snapshot and
 * emits one record per entry: either an upsert carrying a serialized field map, or a remove with
 * no payload that is keyed by the same identity. Decode reverses this by dispatching on the
 * record's type string and identity kind, collecting entries into per-category lists and returning
 * null for any category that ends up empty. Both directions share the type strings, the field
 * names and the identity rules. An identity is either a positive view id or a comma-joined
 * position string, the latter used for swinging axes and for hives without a view id. A change on
 * one side must therefore be mirrored on the other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using FFSPeak.Protocol.Protobuf;
using Google.Protobuf;
using UnityEngine;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

namespace FFSPeak.Network
{
    /// <summary>
    /// Converts FFSPeak's DTOs to protobuf entity records and back.
    /// </summary>
    internal static class EntityStateMapper
    {
        /// <summary>
        /// Type strings written into each record's TypeId and matched by exact string comparison in
        /// Decode. Both sides must use the same spelling, since a record with an unrecognised type
        /// is dropped.
        /// </summary>
        private const string MobType = "mob";
        private const string FrogTongueType = "frog_tongue";
        private const string SpiderType = "spider";
        private const string TumbleweedType = "tumbleweed";
        private const string ZombieType = "zombie";
        private const string BeeSwarmType = "bee_swarm";
        private const string BeehiveType = "beehive";
        private const string WindZoneType = "windzone";
        private const string TornadoType = "tornado";
        private const string SwingingAxeType = "swinging_axe";
        private const string GhostFireType = "ghost_fire";
        private const string GhostBallType = "ghost_ball";

        /// <summary>
        /// Emits records in category order, and in array order within a category. For categories
        /// keyed by view id, the id is written as-is even when it is zero or negative. Decode
        /// rejects view ids that are not positive, so such entries are lost on arrival without
        /// failing the rest of the batch.
        /// </summary>
        public static EntityStateBatch Capture(EntityStateDTO state)
        {
            // ProtocolVersion is fixed at 1 here and Decode does not read it. LevelName falls back
            // to an empty string because protobuf string fields reject null. PlayerName is not set
            // here.
            EntityStateBatch batch = new EntityStateBatch
            {
                ProtocolVersion = 1u,
                LevelName = Plugin.GetMapName() ?? string.Empty
            };

            // Every category is optional, and a null array adds no records, just as an empty one
            // does.
            if (state.Mobs != null)
            {
                foreach (MobSyncEntry mob in state.Mobs)
                {
                    // Mobs have no removal branch, so every mob is sent as an upsert with
                    // transform, prefab, state and active flag. Capture never emits a mob remove
                    // record, and Decode discards any that arrive. The prefab name falls back to
                    // an empty string for the same null reason as LevelName.
                    EntityObject value = Transform(mob.Position, mob.Rotation);
                    value.Fields["prefab"] = new EntityValue { StringValue = mob.PrefabName ?? string.Empty };
                    value.Fields["state"] = new EntityValue { IntegerValue = mob.MobState };
                    value.Fields["active"] = new EntityValue { BoolValue = mob.Active };
                    batch.Records.Add(Upsert(MobType, mob.ViewId, value));
                }
            }

            if (state.FrogTongues != null)
            {
                foreach (FrogTongueSyncEntry tongue in state.FrogTongues)
                {
                    // A removed entry becomes a remove record with no payload, keyed by view id.
                    // The same pattern repeats below for every category except mobs and wind
                    // zones.
                    if (tongue.Removed)
                        batch.Records.Add(Remove(FrogTongueType, tongue.ViewId));
                    else
                    {
                        // No transform is written for tongues, and Decode reads none for this
                        // type; only the attack flag and the length travel.
                        EntityObject value = new EntityObject();
                        value.Fields["frog_attacking"] = new EntityValue { BoolValue = tongue.FrogAttacking };
                        value.Fields["frog_tongue_length"] = new EntityValue { NumberValue = tongue.FrogTongueLength };
                        batch.Records.Add(Upsert(FrogTongueType, tongue.ViewId, value));
                    }
                }
            }

            if (state.Spiders != null)
            {
                foreach (SpiderSyncEntry spider in state.Spiders)
                {
                    if (spider.Removed)
                        batch.Records.Add(Remove(SpiderType, spider.ViewId));
                    else
                    {
                        EntityObject value = Transform(spider.Position, spider.Rotation);
                        value.Fields["state"] = new EntityValue { IntegerValue = spider.SpiderState };
                        batch.Records.Add(Upsert(SpiderType, spider.ViewId, value));
                    }
                }
            }

            if (state.Tumbleweeds != null)
            {
                foreach (TumbleweedSyncEntry tumbleweed in state.Tumbleweeds)
                {
                    if (tumbleweed.Removed)
                        batch.Records.Add(Remove(TumbleweedType, tumbleweed.ViewId));
                    else
                    {
                        EntityObject value = Transform(tumbleweed.Position, tumbleweed.Rotation);
                        value.Fields["scale"] = new EntityValue { NumberValue = tumbleweed.Scale };
                        batch.Records.Add(Upsert(TumbleweedType, tumbleweed.ViewId, value));
                    }
                }
            }

            if (state.Zombies != null)
            {
                foreach (ZombieSyncEntry zombie in state.Zombies)
                {
                    if (zombie.Removed)
                        batch.Records.Add(Remove(ZombieType, zombie.ViewId));
                    else
                    {
                        EntityObject value = Transform(zombie.Position, zombie.Rotation);
                        value.Fields["state"] = new EntityValue { IntegerValue = zombie.ZombieState };
                        // Body parts travel as a nested list. Bodyparts turns a null array into an
                        // empty list, and ReadBodyparts turns an empty list back into null, so
                        // both null and a zero-length array arrive as null.
                        value.Fields["bodyparts"] = new EntityValue { ListValue = Bodyparts(zombie.Bodyparts) };
                        batch.Records.Add(Upsert(ZombieType, zombie.ViewId, value));
                    }
                }
            }

            if (state.BeeSwarms != null)
            {
                foreach (BeeSwarmSyncEntry swarm in state.BeeSwarms)
                {
                    // A dispersing swarm is sent as a remove even when Removed is false, so none
                    // of its other state is transmitted.
                    if (swarm.Removed || swarm.Dispersing)
                        batch.Records.Add(Remove(BeeSwarmType, swarm.ViewId));
                    else
                    {
                        EntityObject value = Transform(swarm.Position, swarm.Rotation);
                        value.Fields["angry"] = new EntityValue { BoolValue = swarm.BeesAngry };
                        // hive_instance_id is derived rather than copied: 0 when neither the
                        // source instance id nor the view id is positive, the view id when that is
                        // positive, and otherwise a hash of the hive's position string. That hash
                        // equals the InstanceId Decode computes for a beehive record keyed by
                        // scene_position at the same position, so the two stay comparable.
                        value.Fields["hive_instance_id"] = new EntityValue { IntegerValue = StableHiveInstanceId(swarm.BeehiveInstanceId, swarm.BeehiveViewId, swarm.BeehivePosition) };
                        value.Fields["hive_view_id"] = new EntityValue { IntegerValue = swarm.BeehiveViewId };
                        value.Fields["hive_position"] = new EntityValue { ObjectValue = Values(swarm.BeehivePosition.x, swarm.BeehivePosition.y, swarm.BeehivePosition.z) };
                        value.Fields["hive_enabled"] = new EntityValue { BoolValue = swarm.BeehiveEnabled };
                        batch.Records.Add(Upsert(BeeSwarmType, swarm.ViewId, value));
                    }
                }
            }

            if (state.Beehives != null)
            {
                foreach (BeehiveSyncEntry hive in state.Beehives)
                {
                    (string identityKind, string identity) = HiveIdentity(hive.ViewId, hive.Position);
                    // Hives use a positive view id as identity, otherwise their position string. A
                    // remove and an upsert for the same hive therefore carry the same identity
                    // kind and text.
                    if (hive.Removed)
                    {
                        batch.Records.Add(Remove(BeehiveType, identityKind, identity));
                    }
                    else
                    {
                        // Unlike other types, the payload repeats the view id and position,
                        // because Decode takes a beehive's view id and position from the payload
                        // rather than from an identity that may be only a position string.
                        EntityObject value = new EntityObject();
                        value.Fields["view_id"] = new EntityValue { IntegerValue = hive.ViewId };
                        value.Fields["position"] = new EntityValue { ObjectValue = Values(hive.Position.x, hive.Position.y, hive.Position.z) };
                        value.Fields["enabled"] = new EntityValue { BoolValue = hive.Enabled };
                        batch.Records.Add(Upsert(BeehiveType, identityKind, identity, value));
                    }
                }
            }

            // Wind zones are always upserted; there is no removal case here, and Decode discards a
            // wind zone remove record. Vectors are packed with three components and the storm
            // rotation with four.
            if (state.WindZones != null)
            {
                foreach (WindZoneSyncEntry wz in state.WindZones)
                {
                    EntityObject value = new EntityObject();
                    value.Fields["wind_active"] = new EntityValue { BoolValue = wz.WindActive };
                    value.Fields["wind_intensity"] = new EntityValue { NumberValue = wz.WindIntensity };
                    value.Fields["active_time"] = new EntityValue { NumberValue = wz.HasBeenActiveFor };
                    value.Fields["storm_factor"] = new EntityValue { NumberValue = wz.StormWindFactor };
                    value.Fields["inside_bounds"] = new EntityValue { BoolValue = wz.LocalPlayerInsideBounds };
                    value.Fields["wind_direction"] = new EntityValue { ObjectValue = Values(wz.WindDirection.x, wz.WindDirection.y, wz.WindDirection.z) };
                    value.Fields["storm_position"] = new EntityValue { ObjectValue = Values(wz.StormVisualPosition.x, wz.StormVisualPosition.y, wz.StormVisualPosition.z) };
                    value.Fields["storm_rotation"] = new EntityValue { ObjectValue = Values(wz.StormVisualRotation.x, wz.StormVisualRotation.y, wz.StormVisualRotation.z, wz.StormVisualRotation.w) };
                    batch.Records.Add(Upsert(WindZoneType, wz.ViewId, value));
                }
            }

            // Tornadoes send position and scale but no rotation, and Decode reads none for this
            // type.
            if (state.Tornadoes != null)
            {
                foreach (TornadoSyncEntry tornado in state.Tornadoes)
                {
                    if (tornado.Removed)
                        batch.Records.Add(Remove(TornadoType, tornado.ViewId));
                    else
                    {
                        EntityObject value = new EntityObject();
                        value.Fields["position"] = new EntityValue { ObjectValue = Values(tornado.Position.x, tornado.Position.y, tornado.Position.z) };
                        value.Fields["scale"] = new EntityValue { NumberValue = tornado.Scale };
                        batch.Records.Add(Upsert(TornadoType, tornado.ViewId, value));
                    }
                }
            }

            if (state.SwingingAxes != null)
            {
                foreach (SwingingAxeSyncEntry axe in state.SwingingAxes)
                {
                    // Axes are keyed by their position string instead of a view id, so an axe at a
                    // different position has a different identity. Decode rebuilds the position
                    // from that string, not from the payload.
                    if (axe.Removed)
                        batch.Records.Add(Remove(SwingingAxeType, "scene_position", PositionIdentity(axe.Position)));
                    else
                    {
                        EntityObject value = new EntityObject();
                        value.Fields["cycle_offset"] = new EntityValue { NumberValue = axe.CycleOffset };
                        value.Fields["active"] = new EntityValue { BoolValue = axe.Active };
                        batch.Records.Add(Upsert(SwingingAxeType, "scene_position", PositionIdentity(axe.Position), value));
                    }
                }
            }

            if (state.GhostFires != null)
            {
                foreach (GhostFireSyncEntry fire in state.GhostFires)
                {
                    if (fire.Removed)
                        batch.Records.Add(Remove(GhostFireType, fire.ViewId));
                    else
                    {
                        EntityObject value = new EntityObject();
                        value.Fields["is_lit"] = new EntityValue { BoolValue = fire.IsLit };
                        batch.Records.Add(Upsert(GhostFireType, fire.ViewId, value));
                    }
                }
            }

            if (state.GhostBalls != null)
            {
                foreach (GhostBallSyncEntry ball in state.GhostBalls)
                {
                    if (ball.Removed)
                        batch.Records.Add(Remove(GhostBallType, ball.ViewId));
                    else
                    {
                        // Ghost balls carry two rotations, the transform rotation and a separate
                        // body rotation, each with four components.
                        EntityObject value = Transform(ball.Position, ball.Rotation);
                        value.Fields["body_rotation"] = new EntityValue { ObjectValue = Values(ball.BodyRotation.x, ball.BodyRotation.y, ball.BodyRotation.z, ball.BodyRotation.w) };
                        value.Fields["ready"] = new EntityValue { BoolValue = ball.ReadyToExplode };
                        value.Fields["exploding"] = new EntityValue { BoolValue = ball.Exploding };
                        value.Fields["has_target"] = new EntityValue { BoolValue = ball.HasTarget };
                        value.Fields["burning"] = new EntityValue { BoolValue = ball.Burning };
                        value.Fields["burn_health"] = new EntityValue { NumberValue = ball.BurnHealth };
                        value.Fields["despawn_tick"] = new EntityValue { NumberValue = ball.TickUntilDespawn };
                        value.Fields["burn_death"] = new EntityValue { BoolValue = ball.PlayedBurnDeath };
                        value.Fields["aura"] = new EntityValue { BoolValue = ball.AuraPlaying };
                        value.Fields["flame"] = new EntityValue { BoolValue = ball.FlamePlaying };
                        value.Fields["flame_die"] = new EntityValue { BoolValue = ball.FlameDiePlaying };
                        batch.Records.Add(Upsert(GhostBallType, ball.ViewId, value));
                    }
                }
            }

            // Decode does not depend on record order, because it sorts records into lists by type.
            return batch;
        }

        /// <summary>
        /// Rebuilds a snapshot from a received batch, one record at a time. The following are
        /// skipped silently: records with an unknown operation, records that fail their identity
        /// checks, and mob or wind zone removes. An upsert of an unknown type with a valid view id
        /// has its payload parsed and is then dropped. An upsert whose payload fails to parse or
        /// validate is logged and dropped without stopping the loop. Entries keep their batch order
        /// within each category.
        /// </summary>
        public static EntityStateDTO Decode(EntityStateBatch batch)
        {
            // One list per category; any list left empty becomes null in the result.
            List<MobSyncEntry> mobs = new List<MobSyncEntry>();
            List<FrogTongueSyncEntry> tongues = new List<FrogTongueSyncEntry>();
            List<SpiderSyncEntry> spiders = new List<SpiderSyncEntry>();
            List<TumbleweedSyncEntry> tumbleweeds = new List<TumbleweedSyncEntry>();
            List<ZombieSyncEntry> zombies = new List<ZombieSyncEntry>();
            List<BeeSwarmSyncEntry> swarms = new List<BeeSwarmSyncEntry>();
            List<BeehiveSyncEntry> beehives = new List<BeehiveSyncEntry>();
            List<WindZoneSyncEntry> windZones = new List<WindZoneSyncEntry>();
            List<TornadoSyncEntry> tornadoes = new List<TornadoSyncEntry>();
            List<SwingingAxeSyncEntry> axes = new List<SwingingAxeSyncEntry>();
            List<GhostFireSyncEntry> fires = new List<GhostFireSyncEntry>();
            List<GhostBallSyncEntry> balls = new List<GhostBallSyncEntry>();

            foreach (EntityRecord record in batch.Records)
            {
                // Remove records carry no payload, so only the type and identity are read.
                if (record.Operation == EntityOperation.Remove)
                {
                    // Axes and beehives may use position identities, so they are tried before the
                    // view-id guard. A remove of any other type must have a positive view id, or
                    // it is dropped. For a hive removed by view id, the position stays at zero and
                    // InstanceId equals the view id. For a hive removed by position, InstanceId is
                    // the hash of the identity string.
                    if (record.TypeId == SwingingAxeType && record.IdentityKind == "scene_position" && TryParsePositionIdentity(record.Identity, out Vector3 axePosition))
                        axes.Add(new SwingingAxeSyncEntry { Position = axePosition, Removed = true });
                    else if (record.TypeId == GhostFireType && TryReadViewId(record, out int removedFireViewId))
                        fires.Add(new GhostFireSyncEntry { ViewId = removedFireViewId, Removed = true });
                    else if (record.TypeId == BeehiveType && TryHiveIdentity(record, out int removedInstanceId, out int hiveViewId, out Vector3 hivePosition))
                        beehives.Add(new BeehiveSyncEntry { InstanceId = removedInstanceId, ViewId = hiveViewId, Position = hivePosition, Removed = true });
                    else if (!TryReadViewId(record, out int removedViewId))
                        continue;
                    else if (record.TypeId == FrogTongueType)
                        tongues.Add(new FrogTongueSyncEntry { ViewId = removedViewId, Removed = true });
                    else if (record.TypeId == SpiderType)
                        spiders.Add(new SpiderSyncEntry { ViewId = removedViewId, Removed = true });
                    else if (record.TypeId == TumbleweedType)
                        tumbleweeds.Add(new TumbleweedSyncEntry { ViewId = removedViewId, Removed = true });
                    else if (record.TypeId == ZombieType)
                        zombies.Add(new ZombieSyncEntry { ViewId = removedViewId, Removed = true });
                    else if (record.TypeId == BeeSwarmType)
                        swarms.Add(new BeeSwarmSyncEntry { ViewId = removedViewId, Removed = true });
                    else if (record.TypeId == TornadoType)
                        tornadoes.Add(new TornadoSyncEntry { ViewId = removedViewId, Removed = true });
                    else if (record.TypeId == GhostBallType)
                        balls.Add(new GhostBallSyncEntry { ViewId = removedViewId, Removed = true });
                    // Reached both after a handled remove and after one that matched no type, such
                    // as a mob or wind zone remove, which is thereby discarded.
                    continue;
                }

                // Any operation other than remove or upsert, including an unknown enum value, is
                // ignored.
                if (record.Operation != EntityOperation.Upsert)
                    continue;

                if (record.TypeId == SwingingAxeType)
                {
                    // Axe upserts need a scene_position identity that parses to three finite
                    // floats. The position comes from that identity, and the payload holds only
                    // the cycle offset and the active flag.
                    if (record.IdentityKind != "scene_position" || !TryParsePositionIdentity(record.Identity, out Vector3 axePosition))
                        continue;
                    try
                    {
                        EntityObject payload = EntityObject.Parser.ParseFrom(record.Payload);
                        axes.Add(new SwingingAxeSyncEntry
                        {
                            Position = axePosition,
                            CycleOffset = ReadNumber(payload, "cycle_offset"),
                            Active = ReadBoolean(payload, "active")
                        });
                    }
                    catch (Exception e) when (e is InvalidProtocolBufferException or KeyNotFoundException or NullReferenceException or FormatException)
                    {
                        // A parse or field error drops only this axe; the warning names the type
                        // but not the identity.
                        Plugin.Logger.LogWarning($"Invalid entity payload for {record.TypeId}: {e.Message}");
                    }

                    continue;
                }

                // Ghost fires have their own handler and catch. A ghost fire whose identity is not
                // a positive view id falls through and is discarded by the next guard.
                if (record.TypeId == GhostFireType && TryReadViewId(record, out int fireViewId))
                {
                    try
                    {
                        EntityObject payload = EntityObject.Parser.ParseFrom(record.Payload);
                        fires.Add(new GhostFireSyncEntry { ViewId = fireViewId, IsLit = ReadBoolean(payload, "is_lit") });
                    }
                    catch (Exception e) when (e is InvalidProtocolBufferException or KeyNotFoundException or NullReferenceException or FormatException)
                    {
                        Plugin.Logger.LogWarning($"Invalid entity payload for {record.TypeId}: {e.Message}");
                    }

                    continue;
                }

                // Beehives skip this identity check because their view id comes from the payload
                // and their identity may be a position string. Every other type needs a positive
                // view id in its identity to continue.
                if (record.TypeId != BeehiveType && !TryReadViewId(record, out int viewId))
                    continue;

                // The catch below handles the failures these reads raise. A missing key throws
                // KeyNotFoundException from the map indexer. A field of the wrong kind leaves
                // ObjectValue null, which leads to a NullReferenceException in the readers. An
                // integer too big for int throws OverflowException from a checked cast. A wrong or
                // non-finite value throws FormatException from a reader.
                try
                {
                    EntityObject payload = EntityObject.Parser.ParseFrom(record.Payload);
                    // For beehives, the view id is read from the payload and may be 0 for a
                    // position-keyed hive. For other types it is reparsed from the identity that
                    // TryReadViewId already accepted. For example, a beehive view_id of 3000000000
                    // overflows the checked cast, and the record is logged and skipped.
                    int entityViewId = record.TypeId == BeehiveType ? checked((int)ReadInteger(payload, "view_id")) : ParseViewId(record);
                    Vector3 position;
                    Quaternion rotation;
                    // Each entry is added only after its initializer has read every field, so a
                    // failing field never leaves a partial entry in a list.
                    if (record.TypeId == MobType)
                    {
                        position = ReadVector(payload.Fields["position"].ObjectValue);
                        rotation = ReadQuaternion(payload.Fields["rotation"].ObjectValue);
                        mobs.Add(new MobSyncEntry
                        {
                            ViewId = entityViewId,
                            PrefabName = ReadString(payload, "prefab"),
                            Position = position,
                            Rotation = rotation,
                            MobState = checked((int)ReadInteger(payload, "state")),
                            Active = ReadBoolean(payload, "active")
                        });
                    }
                    else if (record.TypeId == FrogTongueType)
                    {
                        tongues.Add(new FrogTongueSyncEntry
                        {
                            ViewId = entityViewId,
                            FrogAttacking = ReadBoolean(payload, "frog_attacking"),
                            FrogTongueLength = ReadNumber(payload, "frog_tongue_length")
                        });
                    }
                    else if (record.TypeId == SpiderType)
                    {
                        position = ReadVector(payload.Fields["position"].ObjectValue);
                        rotation = ReadQuaternion(payload.Fields["rotation"].ObjectValue);
                        spiders.Add(new SpiderSyncEntry
                        {
                            ViewId = entityViewId,
                            Position = position,
                            Rotation = rotation,
                            SpiderState = checked((int)ReadInteger(payload, "state"))
                        });
                    }
                    else if (record.TypeId == TumbleweedType)
                    {
                        position = ReadVector(payload.Fields["position"].ObjectValue);
                        rotation = ReadQuaternion(payload.Fields["rotation"].ObjectValue);
                        tumbleweeds.Add(new TumbleweedSyncEntry
                        {
                            ViewId = entityViewId,
                            Position = position,
                            Rotation = rotation,
                            Scale = ReadNumber(payload, "scale")
                        });
                    }
                    else if (record.TypeId == ZombieType)
                    {
                        position = ReadVector(payload.Fields["position"].ObjectValue);
                        rotation = ReadQuaternion(payload.Fields["rotation"].ObjectValue);
                        zombies.Add(new ZombieSyncEntry
                        {
                            ViewId = entityViewId,
                            Position = position,
                            Rotation = rotation,
                            ZombieState = checked((int)ReadInteger(payload, "state")),
                            Bodyparts = ReadBodyparts(payload)
                        });
                    }
                    else if (record.TypeId == BeeSwarmType)
                    {
                        position = ReadVector(payload.Fields["position"].ObjectValue);
                        rotation = ReadQuaternion(payload.Fields["rotation"].ObjectValue);
                        // hive_instance_id is taken as sent rather than recomputed, so it can be
                        // compared with the InstanceId of beehive entries decoded from the same
                        // batch.
                        swarms.Add(new BeeSwarmSyncEntry
                        {
                            ViewId = entityViewId,
                            Position = position,
                            Rotation = rotation,
                            BeesAngry = ReadBoolean(payload, "angry"),
                            BeehiveInstanceId = checked((int)ReadInteger(payload, "hive_instance_id")),
                            BeehiveViewId = checked((int)ReadInteger(payload, "hive_view_id")),
                            BeehivePosition = ReadVector(payload.Fields["hive_position"].ObjectValue),
                            BeehiveEnabled = ReadBoolean(payload, "hive_enabled")
                        });
                    }
                    else if (record.TypeId == BeehiveType)
                    {
                        Vector3 beehivePosition = ReadVector(payload.Fields["position"].ObjectValue);
                        // InstanceId is the view id when the identity is a positive view id,
                        // otherwise a hash of the identity string. The identity is not parsed on
                        // this path, so any string yields an id.
                        int beehiveInstanceId = HiveInstanceId(record);
                        beehives.Add(new BeehiveSyncEntry
                        {
                            InstanceId = beehiveInstanceId,
                            ViewId = entityViewId,
                            Position = beehivePosition,
                            Enabled = ReadBoolean(payload, "enabled")
                        });
                    }
                    else if (record.TypeId == WindZoneType)
                    {
                        windZones.Add(new WindZoneSyncEntry
                        {
                            ViewId = entityViewId,
                            WindActive = ReadBoolean(payload, "wind_active"),
                            WindIntensity = ReadNumber(payload, "wind_intensity"),
                            HasBeenActiveFor = ReadNumber(payload, "active_time"),
                            StormWindFactor = ReadNumber(payload, "storm_factor"),
                            LocalPlayerInsideBounds = ReadBoolean(payload, "inside_bounds"),
                            WindDirection = ReadVector(payload.Fields["wind_direction"].ObjectValue),
                            StormVisualPosition = ReadVector(payload.Fields["storm_position"].ObjectValue),
                            StormVisualRotation = ReadQuaternion(payload.Fields["storm_rotation"].ObjectValue)
                        });
                    }
                    else if (record.TypeId == TornadoType)
                    {
                        tornadoes.Add(new TornadoSyncEntry
                        {
                            ViewId = entityViewId,
                            Position = ReadVector(payload.Fields["position"].ObjectValue),
                            Scale = ReadNumber(payload, "scale")
                        });
                    }
                    else if (record.TypeId == GhostBallType)
                    {
                        balls.Add(new GhostBallSyncEntry
                        {
                            ViewId = entityViewId,
                            Position = ReadVector(payload.Fields["position"].ObjectValue),
                            Rotation = ReadQuaternion(payload.Fields["rotation"].ObjectValue),
                            BodyRotation = ReadQuaternion(payload.Fields["body_rotation"].ObjectValue),
                            ReadyToExplode = ReadBoolean(payload, "ready"),
                            Exploding = ReadBoolean(payload, "exploding"),
                            HasTarget = ReadBoolean(payload, "has_target"),
                            Burning = ReadBoolean(payload, "burning"),
                            BurnHealth = ReadNumber(payload, "burn_health"),
                            TickUntilDespawn = ReadNumber(payload, "despawn_tick"),
                            PlayedBurnDeath = ReadBoolean(payload, "burn_death"),
                            AuraPlaying = ReadBoolean(payload, "aura"),
                            FlamePlaying = ReadBoolean(payload, "flame"),
                            FlameDiePlaying = ReadBoolean(payload, "flame_die")
                        });
                    }
                }
                catch (Exception e) when (e is InvalidProtocolBufferException or KeyNotFoundException or NullReferenceException or OverflowException or FormatException)
                {
                    // Unlike the axe and ghost fire catches, this one also takes
                    // OverflowException, because only this path performs checked integer casts.
                    Plugin.Logger.LogWarning($"Invalid entity payload for {record.TypeId}: {e.Message}");
                }
            }

            // PlayerName is copied from the batch. Categories with no decoded entries become null
            // rather than empty arrays.
            return new EntityStateDTO
            {
                PlayerName = batch.PlayerName,
                Mobs = mobs.Count > 0 ? mobs.ToArray() : null,
                FrogTongues = tongues.Count > 0 ? tongues.ToArray() : null,
                Spiders = spiders.Count > 0 ? spiders.ToArray() : null,
                Tumbleweeds = tumbleweeds.Count > 0 ? tumbleweeds.ToArray() : null,
                Zombies = zombies.Count > 0 ? zombies.ToArray() : null,
                BeeSwarms = swarms.Count > 0 ? swarms.ToArray() : null,
                Beehives = beehives.Count > 0 ? beehives.ToArray() : null,
                WindZones = windZones.Count > 0 ? windZones.ToArray() : null,
                Tornadoes = tornadoes.Count > 0 ? tornadoes.ToArray() : null,
                SwingingAxes = axes.Count > 0 ? axes.ToArray() : null,
                GhostFires = fires.Count > 0 ? fires.ToArray() : null,
                GhostBalls = balls.Count > 0 ? balls.ToArray() : null
            };
        }

        /// <summary>
        /// Encodes each part as an object holding the enum's underlying integer plus position and
        /// rotation. Null entries are skipped, so the decoded array can be shorter than the sent
        /// one, with later parts shifted to lower indices.
        /// </summary>
        private static EntityList Bodyparts(BodypartData[] bodyparts)
        {
            EntityList list = new EntityList();
            if (bodyparts == null)
                return list;

            foreach (BodypartData part in bodyparts)
            {
                if (part == null)
                    continue;
                EntityObject value = new EntityObject();
                value.Fields["name"] = new EntityValue { IntegerValue = (int)part.BodypartName };
                value.Fields["position"] = new EntityValue { ObjectValue = Values(part.Position.x, part.Position.y, part.Position.z) };
                value.Fields["rotation"] = new EntityValue { ObjectValue = Values(part.Rotation.x, part.Rotation.y, part.Rotation.z, part.Rotation.w) };
                list.Values.Add(new EntityValue { ObjectValue = value });
            }
            return list;
        }

        /// <summary>
        /// Requires bodyparts to be a list; any other kind throws FormatException and, through
        /// Decode's catch, drops the whole zombie. An empty list decodes to null. A list element
        /// that is not an object gives a null ObjectValue and a NullReferenceException in
        /// ReadInteger.
        /// </summary>
        private static BodypartData[] ReadBodyparts(EntityObject payload)
        {
            EntityValue field = payload.Fields["bodyparts"];
            if (field.ValueCase != EntityValue.ValueOneofCase.ListValue)
                throw new FormatException("Invalid list: bodyparts");
            if (field.ListValue.Values.Count == 0)
                return null;

            BodypartData[] bodyparts = new BodypartData[field.ListValue.Values.Count];
            for (int i = 0; i < bodyparts.Length; i++)
            {
                EntityObject value = field.ListValue.Values[i].ObjectValue;
                // The checked cast rejects values outside the int range. Any int that fits is
                // accepted as the enum, including values that match no named member.
                bodyparts[i] = new BodypartData
                {
                    BodypartName = (BodypartType)checked((int)ReadInteger(value, "name")),
                    Position = ReadVector(value.Fields["position"].ObjectValue),
                    Rotation = ReadQuaternion(value.Fields["rotation"].ObjectValue)
                };
            }
            return bodyparts;
        }

        /// <summary>
        /// For example, view id 42 gives ("view_id", "42"), while view id 0 at position (1.5, -2,
        /// 3.25) gives ("scene_position", "1.5,-2,3.25").
        /// </summary>
        private static (string kind, string identity) HiveIdentity(int viewId, Vector3 position)
        {
            if (viewId > 0)
                return ("view_id", viewId.ToString(CultureInfo.InvariantCulture));
            return ("scene_position", PositionIdentity(position));
        }

        private static string PositionIdentity(Vector3 position)
        {
            // Uses the round-trip specifier and invariant culture, so the text keeps enough digits
            // to parse back and never uses a decimal comma, which would break the three-way split
            // in TryParsePositionIdentity. Because the string serves as an identity, both sides
            // must format a position the same way for the keys to match.
            return string.Join(",", position.x.ToString("R", CultureInfo.InvariantCulture),
                position.y.ToString("R", CultureInfo.InvariantCulture), position.z.ToString("R", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads a beehive identity from a remove record. A positive view id wins: InstanceId
        /// equals it and the position stays at zero. Otherwise, a scene_position string must parse
        /// to three finite floats; then the view id is 0 and InstanceId is the hash of that string.
        /// Any other identity returns false.
        /// </summary>
        private static bool TryHiveIdentity(EntityRecord record, out int instanceId, out int viewId, out Vector3 position)
        {
            viewId = 0;
            position = Vector3.zero;
            if (record.IdentityKind == "view_id" && int.TryParse(record.Identity, NumberStyles.Integer, CultureInfo.InvariantCulture, out viewId) && viewId > 0)
            {
                instanceId = viewId;
                return true;
            }

            if (record.IdentityKind == "scene_position" && TryParsePositionIdentity(record.Identity, out position))
            {
                instanceId = HiveInstanceId(record);
                return true;
            }

            instanceId = 0;
            return false;
        }

        /// <summary>
        /// Accepts exactly three comma-separated invariant floats, all finite. For example,
        /// "1.5,-2,3.25" yields (1.5, -2, 3.25). "1,2" and "1,2,3,4" fail on the count. "NaN,0,0"
        /// parses but is rejected as non-finite.
        /// </summary>
        private static bool TryParsePositionIdentity(string identity, out Vector3 position)
        {
            position = Vector3.zero;
            string[] parts = identity.Split(',');
            if (parts.Length != 3
                || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
                || float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(y) || float.IsInfinity(y) || float.IsNaN(z) || float.IsInfinity(z))
            {
                return false;
            }

            position = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Receiver-side instance id for a hive record: the positive view id when the identity
        /// holds one, otherwise the hash of the identity text.
        /// </summary>
        private static int HiveInstanceId(EntityRecord record)
        {
            if (record.IdentityKind == "view_id" && int.TryParse(record.Identity, NumberStyles.Integer, CultureInfo.InvariantCulture, out int viewId) && viewId > 0)
                return viewId;
            return StableHiveInstanceId(record.IdentityKind, record.Identity);
        }

        /// <summary>
        /// Sender-side instance id for a swarm's hive. The source instance id only decides between
        /// returning 0 and computing a hash; its own value is never sent.
        /// </summary>
        private static int StableHiveInstanceId(int sourceInstanceId, int viewId, Vector3 position)
        {
            if (sourceInstanceId <= 0 && viewId <= 0)
                return 0;
            if (viewId > 0)
                return viewId;
            return StableHiveInstanceId("scene_position", PositionIdentity(position));
        }

        private static int StableHiveInstanceId(string identityKind, string identity)
        {
            if (identityKind == "view_id" && int.TryParse(identity, NumberStyles.Integer, CultureInfo.InvariantCulture, out int viewId) && viewId > 0)
                return viewId;

            // Folds each UTF-16 character into the running value with xor and then multiplies,
            // letting the uint product wrap modulo 2^32 in the default unchecked context. The
            // result depends only on the string, so sender and receiver compute the same id from
            // the same position text.
            const uint offset = 2166136261u;
            uint hash = offset;
            foreach (char value in identity)
                hash = (hash ^ value) * 16777619u;

            // Masking to 31 bits makes the id non-negative, and 0 is raised to 1, so a hashed id
            // is always positive and distinct from the 0 that means no hive. For example, a hash
            // of 0x80000005 becomes 5, and 0x80000000 becomes 0 and then 1.
            int instanceId = (int)(hash & 0x7fffffff);
            return instanceId == 0 ? 1 : instanceId;
        }

        /// <summary>
        /// Succeeds only for identity kind view_id holding a positive invariant integer. A position
        /// identity, non-numeric text, 0 or a negative id all fail. On failure, viewId can still
        /// hold the parsed value, for example -3 for identity "-3", so callers read it only on
        /// true.
        /// </summary>
        private static bool TryReadViewId(EntityRecord record, out int viewId)
        {
            viewId = 0;
            return record.IdentityKind == "view_id"
                && int.TryParse(record.Identity, NumberStyles.Integer, CultureInfo.InvariantCulture, out viewId)
                && viewId > 0;
        }

        // TryReadViewId rejects non-positive ids before callers parse records.
        private static int ParseViewId(EntityRecord record)
        {
            return int.Parse(record.Identity, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The id is written as an invariant decimal string, so the invariant parse in Decode reads
        /// it back exactly.
        /// </summary>
        private static EntityRecord Upsert(string typeId, int viewId, EntityObject payload)
        {
            return Upsert(typeId, "view_id", viewId.ToString(CultureInfo.InvariantCulture), payload);
        }

        /// <summary>
        /// The payload is serialized to bytes when the record is built, so later changes to the
        /// EntityObject do not reach the record.
        /// </summary>
        private static EntityRecord Upsert(string typeId, string identityKind, string identity, EntityObject payload)
        {
            return new EntityRecord
            {
                TypeId = typeId,
                IdentityKind = identityKind,
                Identity = identity,
                Operation = EntityOperation.Upsert,
                Payload = payload.ToByteString()
            };
        }

        /// <summary>
        /// Remove records set no payload, so Payload keeps its protobuf default, and Decode never
        /// parses it.
        /// </summary>
        private static EntityRecord Remove(string typeId, int viewId)
        {
            return Remove(typeId, "view_id", viewId.ToString(CultureInfo.InvariantCulture));
        }

        private static EntityRecord Remove(string typeId, string identityKind, string identity)
        {
            return new EntityRecord { TypeId = typeId, IdentityKind = identityKind, Identity = identity, Operation = EntityOperation.Remove };
        }

        /// <summary>
        /// Shared payload for types that send a full transform. Decode reads it back through the
        /// position and rotation keys, and the rotation needs all four components.
        /// </summary>
        private static EntityObject Transform(Vector3 position, Quaternion rotation)
        {
            EntityObject value = new EntityObject();
            value.Fields["position"] = new EntityValue { ObjectValue = Values(position.x, position.y, position.z) };
            value.Fields["rotation"] = new EntityValue { ObjectValue = Values(rotation.x, rotation.y, rotation.z, rotation.w) };
            return value;
        }

        /// <summary>
        /// Writes keys x, y and z, and adds w only when it is given. A three-component object read
        /// by ReadQuaternion throws KeyNotFoundException, so a vector sent where a rotation is
        /// expected drops the record.
        /// </summary>
        private static EntityObject Values(float x, float y, float z, float? w = null)
        {
            EntityObject value = new EntityObject();
            value.Fields["x"] = new EntityValue { NumberValue = x };
            value.Fields["y"] = new EntityValue { NumberValue = y };
            value.Fields["z"] = new EntityValue { NumberValue = z };
            if (w.HasValue)
                value.Fields["w"] = new EntityValue { NumberValue = w.Value };
            return value;
        }

        private static float ReadNumber(EntityObject value, string name)
        {
            EntityValue field = value.Fields[name];
            // Narrows to float before validating, so a stored value beyond float range becomes
            // infinity and is rejected; for example, 1e39 throws FormatException. A field of
            // another kind fails the same check.
            float result = (float)field.NumberValue;
            if (field.ValueCase != EntityValue.ValueOneofCase.NumberValue || float.IsNaN(result) || float.IsInfinity(result))
                throw new FormatException("Invalid number: " + name);
            return result;
        }

        /// <summary>
        /// Returns the raw 64-bit value. Callers narrow it with checked casts, so a value such as
        /// 3000000000 reaches Decode's catch as an OverflowException.
        /// </summary>
        private static long ReadInteger(EntityObject value, string name)
        {
            EntityValue field = value.Fields[name];
            if (field.ValueCase != EntityValue.ValueOneofCase.IntegerValue)
                throw new FormatException("Invalid integer: " + name);
            return field.IntegerValue;
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException, and a field of another kind throws
        /// FormatException naming the key. There is no default value and no coercion.
        /// </summary>
        private static string ReadString(EntityObject value, string name)
        {
            EntityValue field = value.Fields[name];
            if (field.ValueCase != EntityValue.ValueOneofCase.StringValue)
                throw new FormatException("Invalid string: " + name);
            return field.StringValue;
        }

        /// <summary>
        /// Strict like the other readers: an integer 1 or the string "true" is not accepted as a
        /// boolean.
        /// </summary>
        private static bool ReadBoolean(EntityObject value, string name)
        {
            EntityValue field = value.Fields[name];
            if (field.ValueCase != EntityValue.ValueOneofCase.BoolValue)
                throw new FormatException("Invalid boolean: " + name);
            return field.BoolValue;
        }

        /// <summary>
        /// Reads x, y and z as finite floats; any other key, such as w, is ignored.
        /// </summary>
        private static Vector3 ReadVector(EntityObject value)
        {
            return new Vector3(ReadNumber(value, "x"), ReadNumber(value, "y"), ReadNumber(value, "z"));
        }

        /// <summary>
        /// All four components must be present and finite; the quaternion is not normalised here.
        /// </summary>
        private static Quaternion ReadQuaternion(EntityObject value)
        {
            return new Quaternion(ReadNumber(value, "x"), ReadNumber(value, "y"), ReadNumber(value, "z"), ReadNumber(value, "w"));
        }
    }
}
