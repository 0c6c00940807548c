/*
 * Defines the wire message for one player's state and converts it to and from the Protocol Buffers
 * binary format. A static reflection holder rebuilds the schema descriptor once from an embedded
 * Base64 text and links each schema message to its C# class, parser and property names;
 * PlayerStateDTO reads its schema from there. PlayerStateDTO keeps every field in a private
 * backing field. WriteTo and CalculateSize emit only non-default scalars, non-null sub-messages
 * and non-empty collections. The parse loop dispatches on each wire tag and keeps tags it does not
 * recognize in an unknown-field set, which is written back on the next send. Clone deep-copies
 * sub-messages and collections, and MergeFrom overlays another instance field by field.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace FFSPeak.Protocol.Protobuf
{

    /// <summary>Holder for reflection information generated from player_state.proto</summary>
    public static class PlayerStateReflection
    {

        #region Descriptor

        /// <summary>
        /// Exposes the descriptor built by the static constructor. MessageTypes on it is indexed in
        /// the order the type infos are listed in that constructor.
        /// </summary>
        public static pbr::FileDescriptor Descriptor => descriptor;
        /// <summary>
        /// Assigned only in the static constructor, which runs before any static member of this
        /// class is first read, so readers never see it unset.
        /// </summary>
        private static pbr::FileDescriptor descriptor;

        /// <summary>
        /// Runs once per process. It turns the embedded text into descriptor bytes, then pairs each
        /// message in the schema with its C# class, parser and property names, so reflection and
        /// JSON formatting can find them.
        /// </summary>
        static PlayerStateReflection()
        {
            // The pieces are concatenated into one Base64 string before decoding. FromBase64String
            // throws FormatException if an edit breaks the alphabet or padding, and that makes the
            // whole type unusable.
            byte[] descriptorData = global::System.Convert.FromBase64String(
              string.Concat(
                "ChJwbGF5ZXJfc3RhdGUucHJvdG8SE2Zmc3BlYWsucHJvdG9jb2wudjEiuAQK",
                "DlBsYXllclN0YXRlRFRPEhMKC3BsYXllcl9uYW1lGAEgASgJEhIKCmxldmVs",
                "X25hbWUYAiABKAkSEQoJdGltZXN0YW1wGAMgASgCEhIKCm1heF9oZWlnaHQY",
                "BCABKAISLgoIcG9zaXRpb24YBSABKAsyHC5mZnNwZWFrLnByb3RvY29sLnYx",
                "LlZlY3RvcjMSMQoIcm90YXRpb24YBiABKAsyHy5mZnNwZWFrLnByb3RvY29s",
                "LnYxLlF1YXRlcm5pb24SLgoIdmVsb2NpdHkYByABKAsyHC5mZnNwZWFrLnBy",
                "b3RvY29sLnYxLlZlY3RvcjMSFwoPbGFzdF9jaGVja3BvaW50GAggASgFEhMK",
                "C2lzX2ZpbmlzaGVkGAkgASgIEkoKDGxhdmFfaGVpZ2h0cxgPIAMoCzI0LmZm",
                "c3BlYWsucHJvdG9jb2wudjEuUGxheWVyU3RhdGVEVE8uTGF2YUhlaWdodHNF",
                "bnRyeRI0Cglib2R5cGFydHMYDCADKAsyIS5mZnNwZWFrLnByb3RvY29sLnYx",
                "LkJvZHlwYXJ0RGF0YRI/ChNjaGFyYWN0ZXJfc3luY19kYXRhGA0gASgLMiIu",
                "ZmZzcGVhay5wcm90b2NvbC52MS5DaGFyYWN0ZXJTeW5jEhIKCmxvYmJ5X2Nv",
                "ZGUYDiABKAkaMgoQTGF2YUhlaWdodHNFbnRyeRILCgNrZXkYASABKAUSDQoF",
                "dmFsdWUYAiABKAI6AjgBSgQIChALSgQICxAMIogBCgxCb2R5cGFydERhdGES",
                "FQoNYm9keXBhcnRfbmFtZRgBIAEoBRIuCghwb3NpdGlvbhgCIAEoCzIcLmZm",
                "c3BlYWsucHJvdG9jb2wudjEuVmVjdG9yMxIxCghyb3RhdGlvbhgDIAEoCzIf",
                "LmZmc3BlYWsucHJvdG9jb2wudjEuUXVhdGVybmlvbiKcBQoNQ2hhcmFjdGVy",
                "U3luYxI2ChBhdmVyYWdlX3ZlbG9jaXR5GAEgASgLMhwuZmZzcGVhay5wcm90",
                "b2NvbC52MS5WZWN0b3IzEi8KCWNsaW1iX3BvcxgCIAEoCzIcLmZmc3BlYWsu",
                "cHJvdG9jb2wudjEuVmVjdG9yMxIWCg5leHRyYV9zdGFtbWluYRgDIAEoAhIy",
                "CgxoaXBfbG9jYXRpb24YBCABKAsyHC5mZnNwZWFrLnByb3RvY29sLnYxLlZl",
                "Y3RvcjMSGQoRaXNfY2hhcmdpbmdfdGhyb3cYBSABKAISEwoLaXNfY2xpbWJp",
                "bmcYBiABKAgSEwoLaXNfZ3JvdW5kZWQYByABKAgSMQoLbG9va192YWx1ZXMY",
                "CCABKAsyHC5mZnNwZWFrLnByb3RvY29sLnYxLlZlY3RvcjISNAoObW92ZW1l",
                "bnRfaW5wdXQYCSABKAsyHC5mZnNwZWFrLnByb3RvY29sLnYxLlZlY3RvcjIS",
                "FQoNcm9wZV9jbGltYmluZxgKIAEoCBIUCgxyb3BlX3BlcmNlbnQYCyABKAIS",
                "FgoOc2luY2VfZ3JvdW5kZWQYDCABKAISFQoNc3BlY3RhdGVfem9vbRgNIAEo",
                "AhIZChFzcHJpbnRfaXNfcHJlc3NlZBgOIAEoCBIQCghzdGFtbWluYRgPIAEo",
                "AhITCgtpc19za2VsZXRvbhgQIAEoCBIVCg1pc19pbnZpbmNpYmxlGBEgASgI",
                "EhQKDG1heF9zdGFtbWluYRgSIAEoAhISCgpzdGF0dXNfc3VtGBMgASgCEhAK",
                "CHN0YXR1c2VzGBQgAygCEg8KB2lzX2RlYWQYFSABKAgSFQoNaW5maW5pdGVf",
                "c3RhbRgWIAEoCBIPCgdwZXRyaWZ5GBcgASgFIh8KB1ZlY3RvcjISCQoBeBgB",
                "IAEoAhIJCgF5GAIgASgCIioKB1ZlY3RvcjMSCQoBeBgBIAEoAhIJCgF5GAIg",
                "ASgCEgkKAXoYAyABKAIiOAoKUXVhdGVybmlvbhIJCgF4GAEgASgCEgkKAXkY",
                "AiABKAISCQoBehgDIAEoAhIJCgF3GAQgASgCQhyqAhlGRlNQZWFrLlByb3Rv",
                "Y29sLlByb3RvYnVmYgZwcm90bzM="));
            // The empty dependency array means the schema imports no other file. The order of
            // entries here must follow the message order in the descriptor, because
            // PlayerStateDTO.Descriptor picks MessageTypes[0]. The property name lists must follow
            // field declaration order in the same way. The single null in PlayerStateDTO's nested
            // list is a nested type that has no C# class of its own.
            descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
                new pbr::FileDescriptor[] { },
                new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
              new pbr::GeneratedClrTypeInfo(typeof(global::FFSPeak.Protocol.Protobuf.PlayerStateDTO), global::FFSPeak.Protocol.Protobuf.PlayerStateDTO.Parser, new[]{ "PlayerName", "LevelName", "Timestamp", "MaxHeight", "Position", "Rotation", "Velocity", "LastCheckpoint", "IsFinished", "LavaHeights", "Bodyparts", "CharacterSyncData", "LobbyCode" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { null, }),
              new pbr::GeneratedClrTypeInfo(typeof(global::FFSPeak.Protocol.Protobuf.BodypartData), global::FFSPeak.Protocol.Protobuf.BodypartData.Parser, new[]{ "BodypartName", "Position", "Rotation" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::FFSPeak.Protocol.Protobuf.CharacterSync), global::FFSPeak.Protocol.Protobuf.CharacterSync.Parser, new[]{ "AverageVelocity", "ClimbPos", "ExtraStammina", "HipLocation", "IsChargingThrow", "IsClimbing", "IsGrounded", "LookValues", "MovementInput", "RopeClimbing", "RopePercent", "SinceGrounded", "SpectateZoom", "SprintIsPressed", "Stammina", "IsSkeleton", "IsInvincible", "MaxStammina", "StatusSum", "Statuses", "IsDead", "InfiniteStam", "Petrify" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::FFSPeak.Protocol.Protobuf.Vector2), global::FFSPeak.Protocol.Protobuf.Vector2.Parser, new[]{ "X", "Y" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::FFSPeak.Protocol.Protobuf.Vector3), global::FFSPeak.Protocol.Protobuf.Vector3.Parser, new[]{ "X", "Y", "Z" }, null, null, null, null),
              new pbr::GeneratedClrTypeInfo(typeof(global::FFSPeak.Protocol.Protobuf.Quaternion), global::FFSPeak.Protocol.Protobuf.Quaternion.Parser, new[]{ "X", "Y", "Z", "W" }, null, null, null, null)
            }));
        }

        #endregion
    }
    #region Messages
    /// <summary>
    /// The debugger shows instances through ToString, which produces JSON text. Implementing
    /// IBufferMessage lets the write and parse calls below use the ref-context methods
    /// InternalWriteTo and InternalMergeFrom.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class PlayerStateDTO : pb::IMessage<PlayerStateDTO>
        , pb::IBufferMessage
    {
        /// <summary>
        /// The factory hands a fresh, empty PlayerStateDTO to each parse, so every parse fills its
        /// own instance.
        /// </summary>
        private static readonly pb::MessageParser<PlayerStateDTO> _parser = new pb::MessageParser<PlayerStateDTO>(() => new PlayerStateDTO());
        /// <summary>
        /// Collects fields whose tags the parse loop has no case for. It stays null until the first
        /// one is read, and it is written back, compared, hashed and cloned along with the known
        /// fields.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        /// <summary>
        /// Entry point for decoding. For example, PlayerStateDTO.Parser.ParseFrom(bytes) returns a
        /// new instance filled from the bytes.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<PlayerStateDTO> Parser => _parser;
        /// <summary>
        /// Index 0 matches the first GeneratedClrTypeInfo registered in PlayerStateReflection.
        /// Reordering that list would point this at another message's schema.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor => PlayerStateReflection.Descriptor.MessageTypes[0];
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor => Descriptor;

        /// <summary>
        /// Leaves strings empty, numbers zero, the flag false, sub-messages null and the map and
        /// list empty. These are exactly the values that serialization omits, so a new instance
        /// encodes to zero bytes.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public PlayerStateDTO() {
        }
        /// <summary>
        /// Backs Clone. Scalars and strings are assigned directly, and strings can be shared
        /// because they are immutable. Sub-messages, the map and the list are cloned, so later
        /// edits to the copy do not reach the original.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public PlayerStateDTO(PlayerStateDTO other) : this() {
            playerName_ = other.playerName_;
            levelName_ = other.levelName_;
            timestamp_ = other.timestamp_;
            maxHeight_ = other.maxHeight_;
            // A null sub-message stays null rather than becoming an empty instance. The two encode
            // differently: null is left out, while an empty instance is written as its tag plus a
            // zero length, which takes 2 bytes.
            position_ = other.position_ != null ? other.position_.Clone() : null;
            rotation_ = other.rotation_ != null ? other.rotation_.Clone() : null;
            velocity_ = other.velocity_ != null ? other.velocity_.Clone() : null;
            lastCheckpoint_ = other.lastCheckpoint_;
            isFinished_ = other.isFinished_;
            // The collection fields are readonly, so the clone gets its own collections rather
            // than references to the source's. For the body part list, RepeatedField.Clone also
            // clones each message element.
            lavaHeights_ = other.lavaHeights_.Clone();
            bodyparts_ = other.bodyparts_.Clone();
            characterSyncData_ = other.characterSyncData_ != null ? other.characterSyncData_.Clone() : null;
            lobbyCode_ = other.lobbyCode_;
            // Copying the unknown fields lets a cloned message re-send fields this class does not
            // recognize.
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public PlayerStateDTO Clone() {
            return new PlayerStateDTO(this);
        }

        /// <summary>Field number for the "player_name" field.</summary>
        public const int PlayerNameFieldNumber = 1;
        /// <summary>
        /// Strings start as empty rather than null, and the setter rejects null. Because of this,
        /// the Length checks in serialization, hashing and MergeFrom need no null test.
        /// </summary>
        private string playerName_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string PlayerName {
            get { return playerName_; }
            set {
                // CheckNotNull throws ArgumentNullException for null. An absent name must
                // therefore be set as an empty string, which is then not sent at all.
                playerName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "level_name" field.</summary>
        public const int LevelNameFieldNumber = 2;
        private string levelName_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string LevelName {
            get { return levelName_; }
            set {
                levelName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "timestamp" field.</summary>
        public const int TimestampFieldNumber = 3;
        /// <summary>
        /// A value of exactly 0 counts as unset and is not written, so a receiver cannot tell a
        /// zero timestamp from a missing one.
        /// </summary>
        private float timestamp_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public float Timestamp {
            get { return timestamp_; }
            set {
                timestamp_ = value;
            }
        }

        /// <summary>Field number for the "max_height" field.</summary>
        public const int MaxHeightFieldNumber = 4;
        private float maxHeight_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public float MaxHeight {
            get { return maxHeight_; }
            set {
                maxHeight_ = value;
            }
        }

        /// <summary>Field number for the "position" field.</summary>
        public const int PositionFieldNumber = 5;
        /// <summary>
        /// The setter accepts null. Assigning null removes the field from the output, while any
        /// instance, even one with all-zero coordinates, is written.
        /// </summary>
        private global::FFSPeak.Protocol.Protobuf.Vector3 position_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::FFSPeak.Protocol.Protobuf.Vector3 Position {
            get { return position_; }
            set {
                position_ = value;
            }
        }

        /// <summary>Field number for the "rotation" field.</summary>
        public const int RotationFieldNumber = 6;
        private global::FFSPeak.Protocol.Protobuf.Quaternion rotation_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::FFSPeak.Protocol.Protobuf.Quaternion Rotation {
            get { return rotation_; }
            set {
                rotation_ = value;
            }
        }

        /// <summary>Field number for the "velocity" field.</summary>
        public const int VelocityFieldNumber = 7;
        private global::FFSPeak.Protocol.Protobuf.Vector3 velocity_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::FFSPeak.Protocol.Protobuf.Vector3 Velocity {
            get { return velocity_; }
            set {
                velocity_ = value;
            }
        }

        /// <summary>Field number for the "last_checkpoint" field.</summary>
        public const int LastCheckpointFieldNumber = 8;
        /// <summary>
        /// Encoded as a varint, so small non-negative values are short. A negative checkpoint takes
        /// ten bytes, because a negative int32 is sign-extended to 64 bits before encoding.
        /// </summary>
        private int lastCheckpoint_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int LastCheckpoint {
            get { return lastCheckpoint_; }
            set {
                lastCheckpoint_ = value;
            }
        }

        /// <summary>Field number for the "is_finished" field.</summary>
        public const int IsFinishedFieldNumber = 9;
        /// <summary>
        /// Only true is written: tag 72, which is field 9 times 8 plus wire type 0, followed by one
        /// byte. False is the default and is skipped.
        /// </summary>
        private bool isFinished_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool IsFinished {
            get { return isFinished_; }
            set {
                isFinished_ = value;
            }
        }

        /// <summary>Field number for the "lava_heights" field.</summary>
        public const int LavaHeightsFieldNumber = 15;
        /// <summary>
        /// Codec for one map entry. The key uses tag 8 (field 1, varint) and the value tag 21
        /// (field 2, fixed32 float). Each entry is framed under tag 122, which is field 15 times 8
        /// (120) plus wire type 2 for length-delimited data.
        /// </summary>
        private static readonly pbc::MapField<int, float>.Codec _map_lavaHeights_codec
            = new pbc::MapField<int, float>.Codec(pb::FieldCodec.ForInt32(8), pb::FieldCodec.ForFloat(21), 122);
        /// <summary>
        /// Readonly and exposed without a setter, so callers fill it in place, e.g. LavaHeights[2]
        /// = 14.5f. Each key appears once; if parsing meets a key twice, the later value wins.
        /// </summary>
        private readonly pbc::MapField<int, float> lavaHeights_ = new pbc::MapField<int, float>();
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::MapField<int, float> LavaHeights {
            get { return lavaHeights_; }
        }

        /// <summary>Field number for the "bodyparts" field.</summary>
        public const int BodypartsFieldNumber = 12;
        /// <summary>
        /// Each body part is written as its own length-delimited record under tag 98, which is
        /// field 12 times 8 plus wire type 2.
        /// </summary>
        private static readonly pb::FieldCodec<global::FFSPeak.Protocol.Protobuf.BodypartData> _repeated_bodyparts_codec
            = pb::FieldCodec.ForMessage(98, global::FFSPeak.Protocol.Protobuf.BodypartData.Parser);
        /// <summary>
        /// Element order is kept on the wire. An empty list writes nothing for field 12.
        /// </summary>
        private readonly pbc::RepeatedField<global::FFSPeak.Protocol.Protobuf.BodypartData> bodyparts_ = new pbc::RepeatedField<global::FFSPeak.Protocol.Protobuf.BodypartData>();
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public pbc::RepeatedField<global::FFSPeak.Protocol.Protobuf.BodypartData> Bodyparts {
            get { return bodyparts_; }
        }

        /// <summary>Field number for the "character_sync_data" field.</summary>
        public const int CharacterSyncDataFieldNumber = 13;
        /// <summary>
        /// Null until it is assigned or parsed. MergeFrom and the parse loop create it on demand
        /// before filling it.
        /// </summary>
        private global::FFSPeak.Protocol.Protobuf.CharacterSync characterSyncData_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::FFSPeak.Protocol.Protobuf.CharacterSync CharacterSyncData {
            get { return characterSyncData_; }
            set {
                characterSyncData_ = value;
            }
        }

        /// <summary>Field number for the "lobby_code" field.</summary>
        public const int LobbyCodeFieldNumber = 14;
        private string lobbyCode_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string LobbyCode {
            get { return lobbyCode_; }
            set {
                lobbyCode_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            // An argument that is not a PlayerStateDTO becomes null through the as cast and so
            // compares unequal.
            return Equals(other as PlayerStateDTO);
        }

        /// <summary>
        /// Compares the fields in declaration order, then the unknown fields, and returns false at
        /// the first mismatch.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(PlayerStateDTO other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (PlayerName != other.PlayerName) return false;
            if (LevelName != other.LevelName) return false;
            // Floats compare by bit pattern. Two NaN timestamps with identical bits are equal,
            // while 0.0 and -0.0 are not.
            if (!pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(Timestamp, other.Timestamp)) return false;
            if (!pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(MaxHeight, other.MaxHeight)) return false;
            // object.Equals handles null on either side: two nulls match and one null does not.
            // Otherwise the sub-message's own Equals compares the values.
            if (!object.Equals(Position, other.Position)) return false;
            if (!object.Equals(Rotation, other.Rotation)) return false;
            if (!object.Equals(Velocity, other.Velocity)) return false;
            if (LastCheckpoint != other.LastCheckpoint) return false;
            if (IsFinished != other.IsFinished) return false;
            // Map equality matches entries by key regardless of order. The list comparison that
            // follows checks elements pairwise in order, so the same body parts in another order
            // are unequal.
            if (!LavaHeights.Equals(other.LavaHeights)) return false;
            if(!bodyparts_.Equals(other.bodyparts_)) return false;
            if (!object.Equals(CharacterSyncData, other.CharacterSyncData)) return false;
            if (LobbyCode != other.LobbyCode) return false;
            // Unknown fields count as well, so messages carrying different unrecognized fields are
            // unequal even when every known field matches.
            return object.Equals(_unknownFields, other._unknownFields);
        }

        /// <summary>
        /// Starts from 1 and XORs in the hash of each non-default field. Each part is hashed by the
        /// same rule Equals uses to compare it, so equal messages get equal hashes.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            int hash = 1;
            if (PlayerName.Length != 0) hash ^= PlayerName.GetHashCode();
            if (LevelName.Length != 0) hash ^= LevelName.GetHashCode();
            // Uses the bitwise comparer's hash so that it agrees with the bitwise comparison in
            // Equals.
            if (Timestamp != 0F) hash ^= pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(Timestamp);
            if (MaxHeight != 0F) hash ^= pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(MaxHeight);
            if (position_ != null) hash ^= Position.GetHashCode();
            if (rotation_ != null) hash ^= Rotation.GetHashCode();
            if (velocity_ != null) hash ^= Velocity.GetHashCode();
            if (LastCheckpoint != 0) hash ^= LastCheckpoint.GetHashCode();
            if (IsFinished != false) hash ^= IsFinished.GetHashCode();
            hash ^= LavaHeights.GetHashCode();
            hash ^= bodyparts_.GetHashCode();
            if (characterSyncData_ != null) hash ^= CharacterSyncData.GetHashCode();
            if (LobbyCode.Length != 0) hash ^= LobbyCode.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            // Produces diagnostic JSON text, which is also what the debugger display shows.
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
            // Hands off to the buffer-based writer, which calls InternalWriteTo below.
            output.WriteRawMessage(this);
        }
        /// <summary>
        /// Writes fields in ascending field number: 1 to 9, then 12, 13, 14 and 15. That is why the
        /// map, declared earlier, is written last. Each tag byte is the field number times 8 plus
        /// the wire type, e.g. 29 = 3 * 8 + 5 for the fixed32 timestamp.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
            if (PlayerName.Length != 0) {
                output.WriteRawTag(10);
                output.WriteString(PlayerName);
            }
            if (LevelName.Length != 0) {
                output.WriteRawTag(18);
                output.WriteString(LevelName);
            }
            // A non-zero timestamp costs five bytes: tag 29, then the four bytes of the float.
            if (Timestamp != 0F) {
                output.WriteRawTag(29);
                output.WriteFloat(Timestamp);
            }
            if (MaxHeight != 0F) {
                output.WriteRawTag(37);
                output.WriteFloat(MaxHeight);
            }
            if (position_ != null) {
                output.WriteRawTag(42);
                output.WriteMessage(Position);
            }
            if (rotation_ != null) {
                output.WriteRawTag(50);
                output.WriteMessage(Rotation);
            }
            if (velocity_ != null) {
                output.WriteRawTag(58);
                output.WriteMessage(Velocity);
            }
            if (LastCheckpoint != 0) {
                output.WriteRawTag(64);
                output.WriteInt32(LastCheckpoint);
            }
            if (IsFinished != false) {
                output.WriteRawTag(72);
                output.WriteBool(IsFinished);
            }
            // Writes one tag-98 record per element and nothing when the list is empty, so no
            // presence check is needed here.
            bodyparts_.WriteTo(ref output, _repeated_bodyparts_codec);
            if (characterSyncData_ != null) {
                output.WriteRawTag(106);
                output.WriteMessage(CharacterSyncData);
            }
            if (LobbyCode.Length != 0) {
                output.WriteRawTag(114);
                output.WriteString(LobbyCode);
            }
            // Writes one tag-122 record per entry, each an inner message with the key first and
            // then the value.
            lavaHeights_.WriteTo(ref output, _map_lavaHeights_codec);
            // Unknown fields go last, so data read from another sender is re-emitted unchanged.
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        /// <summary>
        /// Must mirror InternalWriteTo field for field, because enclosing messages use this value
        /// as their length prefix. Every tag counts as 1 byte because all field numbers are below
        /// 16, so each tag fits in one varint byte.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            int size = 0;
            if (PlayerName.Length != 0) {
                // ComputeStringSize counts the length prefix plus the UTF-8 bytes. For example,
                // "Ann" gives 1 + 3 = 4, so the whole field takes 5 bytes.
                size += 1 + pb::CodedOutputStream.ComputeStringSize(PlayerName);
            }
            if (LevelName.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(LevelName);
            }
            if (Timestamp != 0F) {
                size += 1 + 4;
            }
            if (MaxHeight != 0F) {
                size += 1 + 4;
            }
            if (position_ != null) {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(Position);
            }
            if (rotation_ != null) {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(Rotation);
            }
            if (velocity_ != null) {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(Velocity);
            }
            // The varint length varies: 5 takes one byte, 300 takes two, and any negative value
            // takes ten.
            if (LastCheckpoint != 0) {
                size += 1 + pb::CodedOutputStream.ComputeInt32Size(LastCheckpoint);
            }
            if (IsFinished != false) {
                // Tag byte plus one byte for the true value.
                size += 1 + 1;
            }
            // The collections count their own per-element tags, so no extra 1 is added here.
            size += lavaHeights_.CalculateSize(_map_lavaHeights_codec);
            size += bodyparts_.CalculateSize(_repeated_bodyparts_codec);
            if (characterSyncData_ != null) {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(CharacterSyncData);
            }
            if (LobbyCode.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(LobbyCode);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        /// <summary>
        /// Overlays other onto this message. Non-default scalars and strings replace the current
        /// values, so merging can never reset a field to zero or empty. Sub-messages are merged
        /// recursively rather than replaced.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(PlayerStateDTO other) {
            // A null source is ignored instead of throwing.
            if (other == null) {
                return;
            }
            if (other.PlayerName.Length != 0) {
                PlayerName = other.PlayerName;
            }
            if (other.LevelName.Length != 0) {
                LevelName = other.LevelName;
            }
            if (other.Timestamp != 0F) {
                Timestamp = other.Timestamp;
            }
            if (other.MaxHeight != 0F) {
                MaxHeight = other.MaxHeight;
            }
            if (other.position_ != null) {
                // Creates the target only when needed, then merges into it with Vector3's own
                // MergeFrom. This message keeps its own instance rather than taking other's.
                if (position_ == null) {
                    Position = new global::FFSPeak.Protocol.Protobuf.Vector3();
                }
                Position.MergeFrom(other.Position);
            }
            if (other.rotation_ != null) {
                if (rotation_ == null) {
                    Rotation = new global::FFSPeak.Protocol.Protobuf.Quaternion();
                }
                Rotation.MergeFrom(other.Rotation);
            }
            if (other.velocity_ != null) {
                if (velocity_ == null) {
                    Velocity = new global::FFSPeak.Protocol.Protobuf.Vector3();
                }
                Velocity.MergeFrom(other.Velocity);
            }
            if (other.LastCheckpoint != 0) {
                LastCheckpoint = other.LastCheckpoint;
            }
            if (other.IsFinished != false) {
                IsFinished = other.IsFinished;
            }
            // Entries from other are added, and a key already present takes other's value.
            lavaHeights_.MergeFrom(other.lavaHeights_);
            // Body parts are appended, not replaced. Merging a message with 4 parts into one that
            // already has 4 leaves 8.
            bodyparts_.Add(other.bodyparts_);
            if (other.characterSyncData_ != null) {
                if (characterSyncData_ == null) {
                    CharacterSyncData = new global::FFSPeak.Protocol.Protobuf.CharacterSync();
                }
                CharacterSyncData.MergeFrom(other.CharacterSyncData);
            }
            if (other.LobbyCode.Length != 0) {
                LobbyCode = other.LobbyCode;
            }
            // Returns the combined unknown-field set, which may be created here if this message
            // had none.
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
            // Reads fields from the stream into this instance through InternalMergeFrom. Values
            // already present stay unless a read field overwrites them.
            input.ReadRawMessage(this);
        }
        /// <summary>
        /// Parse loop. ReadTag returns 0 at the end of the input, which ends the loop. If a field
        /// appears more than once, a scalar keeps the last value, a sub-message merges, and the
        /// list gains elements.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
            if ((tag & 7) == 4) {
              // Abort on any end group tag.
              return;
            }
            switch(tag) {
                    default:
                        // Any tag without a case is kept as an unknown field instead of failing.
                        // This includes a known field number sent with another wire type, e.g.
                        // field 3 as a varint (tag 24).
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10: {
                        PlayerName = input.ReadString();
                        break;
                    }
                    case 18: {
                        LevelName = input.ReadString();
                        break;
                    }
                    case 29: {
                        Timestamp = input.ReadFloat();
                        break;
                    }
                    case 37: {
                        MaxHeight = input.ReadFloat();
                        break;
                    }
                    case 42: {
                        // A second occurrence of field 5 merges into the same Vector3 rather than
                        // replacing it, matching how MergeFrom treats sub-messages.
                        if (position_ == null) {
                            Position = new global::FFSPeak.Protocol.Protobuf.Vector3();
                        }
                        input.ReadMessage(Position);
                        break;
                    }
                    case 50: {
                        if (rotation_ == null) {
                            Rotation = new global::FFSPeak.Protocol.Protobuf.Quaternion();
                        }
                        input.ReadMessage(Rotation);
                        break;
                    }
                    case 58: {
                        if (velocity_ == null) {
                            Velocity = new global::FFSPeak.Protocol.Protobuf.Vector3();
                        }
                        input.ReadMessage(Velocity);
                        break;
                    }
                    case 64: {
                        LastCheckpoint = input.ReadInt32();
                        break;
                    }
                    case 72: {
                        IsFinished = input.ReadBool();
                        break;
                    }
                    case 98: {
                        // Appends the body part element or elements carried by this tag-98 record.
                        bodyparts_.AddEntriesFrom(ref input, _repeated_bodyparts_codec);
                        break;
                    }
                    case 106: {
                        if (characterSyncData_ == null) {
                            CharacterSyncData = new global::FFSPeak.Protocol.Protobuf.CharacterSync();
                        }
                        input.ReadMessage(CharacterSyncData);
                        break;
                    }
                    case 114: {
                        LobbyCode = input.ReadString();
                        break;
                    }
                    case 122: {
                        // Reads one key/value entry; if the key was seen earlier, its value is
                        // overwritten.
                        lavaHeights_.AddEntriesFrom(ref input, _map_lavaHeights_codec);
                        break;
                    }
                }
            }
        }
    }
    #endregion
}
#endregion Designer generated code
