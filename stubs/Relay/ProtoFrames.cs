// Stand-in for the relay server, written from the plug-in's client code (src/Network): the binary
// frames. A player sends a protobuf BinaryEnvelope whose oneof holds an EntityStateBatch
// (entity_state) or a persistent player state batch (persistent_player_state). The client leaves
// PlayerName (and LobbyCode) empty in those batches, while the observer drops batches without
// them, and drops entity batches whose SelectionToken is not the one it sent in
// observer_select_player. So the relay stamps those fields into the batch before forwarding.
// The generated classes are not in the repository, so the field numbers are read from the .proto
// schema given with --proto; without it, binary frames are forwarded unchanged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Relay
{
    public class ProtoFrames
    {
        public int EntityStateField, PersistentStateField;            // BinaryEnvelope oneof cases
        public int PlayerNameField, LobbyCodeField, SelectionTokenField; // EntityStateBatch fields
        public bool CanStamp => EntityStateField > 0 && PersistentStateField > 0 && PlayerNameField > 0 && LobbyCodeField > 0 && SelectionTokenField > 0;

        public static ProtoFrames Load(string path)
        {
            var frames = new ProtoFrames();
            if (string.IsNullOrEmpty(path)) { Console.WriteLine("no --proto schema: binary frames are forwarded to observers unchanged (no sender name, lobby code or selection token added)"); return frames; }
            var files = Directory.Exists(path) ? Directory.GetFiles(path, "*.proto", SearchOption.AllDirectories) : File.Exists(path) ? new[] { path } : new string[0];
            var fields = new Dictionary<string, Dictionary<string, int>>();
            foreach (var file in files) ReadMessages(File.ReadAllText(file), fields);
            frames.EntityStateField = Find(fields, "BinaryEnvelope", "entity_state");
            frames.PersistentStateField = Find(fields, "BinaryEnvelope", "persistent_player_state");
            frames.PlayerNameField = Find(fields, "EntityStateBatch", "player_name");
            frames.LobbyCodeField = Find(fields, "EntityStateBatch", "lobby_code");
            frames.SelectionTokenField = Find(fields, "EntityStateBatch", "selection_token");
            Console.WriteLine(frames.CanStamp
                ? $"schema {path}: envelope entity_state={frames.EntityStateField} persistent_player_state={frames.PersistentStateField}; batch player_name={frames.PlayerNameField} lobby_code={frames.LobbyCodeField} selection_token={frames.SelectionTokenField}"
                : $"schema {path}: BinaryEnvelope/EntityStateBatch fields not all found; binary frames are forwarded unchanged");
            return frames;
        }

        // Field names are compared without underscores or case, so entity_state, entityState and
        // EntityState all match.
        private static int Find(Dictionary<string, Dictionary<string, int>> fields, string message, string field)
        {
            string key = field.Replace("_", "").ToLowerInvariant();
            return fields.TryGetValue(message, out var m) && m.TryGetValue(key, out int number) ? number : 0;
        }

        private static readonly Regex Token = new Regex(
            @"\b(message|oneof|enum|service|extend)\s+([\w.]+)\s*\{|\{|\}|(?:\b(?:repeated|optional|required)\s+)?\b([A-Za-z_][\w.]*)\s+([A-Za-z_]\w*)\s*=\s*(\d+)");

        // Walks the schema keeping a stack of open blocks; a field belongs to the innermost message.
        private static void ReadMessages(string text, Dictionary<string, Dictionary<string, int>> fields)
        {
            text = Regex.Replace(text, @"/\*.*?\*/|//[^\n]*", "", RegexOptions.Singleline);
            var stack = new List<(string kind, string name)>();
            foreach (Match m in Token.Matches(text))
            {
                if (m.Groups[1].Success) stack.Add((m.Groups[1].Value, m.Groups[2].Value));
                else if (m.Value == "{") stack.Add(("block", null));
                else if (m.Value == "}") { if (stack.Count > 0) stack.RemoveAt(stack.Count - 1); }
                else if (m.Groups[4].Success && m.Groups[3].Value != "option")
                {
                    var owner = stack.LastOrDefault(b => b.kind == "message");
                    if (owner.name == null) continue;
                    if (!fields.TryGetValue(owner.name, out var map)) fields[owner.name] = map = new Dictionary<string, int>();
                    map[m.Groups[4].Value.Replace("_", "").ToLowerInvariant()] = int.Parse(m.Groups[5].Value);
                }
            }
        }

        // The envelope's top-level length-delimited field, if it is one of the two batch cases.
        public bool TryOpen(byte[] frame, out int caseField, out byte[] batch, out byte[] rest)
        {
            caseField = 0; batch = null; rest = null;
            if (!CanStamp) return false;
            var other = new MemoryStream();
            int pos = 0;
            try
            {
                while (pos < frame.Length)
                {
                    int start = pos;
                    ulong tag = ReadVarint(frame, ref pos);
                    int number = (int)(tag >> 3), wire = (int)(tag & 7);
                    if (wire == 0) ReadVarint(frame, ref pos);
                    else if (wire == 1) pos += 8;
                    else if (wire == 5) pos += 4;
                    else if (wire == 2)
                    {
                        int length = (int)ReadVarint(frame, ref pos);
                        if (batch == null && (number == EntityStateField || number == PersistentStateField))
                        {
                            caseField = number;
                            batch = frame.Skip(pos).Take(length).ToArray();
                            pos += length;
                            continue;
                        }
                        pos += length;
                    }
                    else return false;
                    if (pos > frame.Length) return false;
                    other.Write(frame, start, pos - start);
                }
            }
            catch { return false; }
            rest = other.ToArray();
            return batch != null;
        }

        // Appending a string field after the others overrides any earlier value of it (the last
        // occurrence of a scalar field wins when protobuf parses), so the batch need not be decoded.
        public byte[] Rebuild(int caseField, byte[] batch, byte[] rest, string playerName, string lobbyCode, string selectionToken)
        {
            var inner = new MemoryStream();
            inner.Write(batch, 0, batch.Length);
            WriteString(inner, PlayerNameField, playerName);
            WriteString(inner, LobbyCodeField, lobbyCode);
            if (selectionToken != null) WriteString(inner, SelectionTokenField, selectionToken);
            var frame = new MemoryStream();
            frame.Write(rest, 0, rest.Length);
            byte[] innerBytes = inner.ToArray();
            WriteVarint(frame, ((ulong)caseField << 3) | 2);
            WriteVarint(frame, (ulong)innerBytes.Length);
            frame.Write(innerBytes, 0, innerBytes.Length);
            return frame.ToArray();
        }

        private static void WriteString(Stream s, int field, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            WriteVarint(s, ((ulong)field << 3) | 2);
            WriteVarint(s, (ulong)bytes.Length);
            s.Write(bytes, 0, bytes.Length);
        }

        private static ulong ReadVarint(byte[] data, ref int pos)
        {
            ulong value = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte b = data[pos++];
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return value;
            }
            throw new FormatException("bad varint");
        }

        private static void WriteVarint(Stream s, ulong value)
        {
            while (value >= 0x80) { s.WriteByte((byte)(value | 0x80)); value >>= 7; }
            s.WriteByte((byte)value);
        }
    }
}
