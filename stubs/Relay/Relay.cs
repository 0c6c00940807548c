// Stand-in for the relay server, written from the plug-in's client code (src/Network, src/UI,
// src/Plugin.cs): lobbies, connected clients, and a switch on each text message's "type". Every
// text frame is {"type":..., "data":...} both ways. Players register with "resume" and observers
// with "register_observer"; what players send is forwarded to the observers (and, for the few
// types the player client handles, to the other players) of the same lobby; observers' admin
// messages go to that lobby's players.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Relay
{
    public enum Kind { Unregistered, Player, Observer }

    public class Client
    {
        public int Id;
        public WebSocket Socket;
        public string Token, Name, Lobby;
        public Kind Kind;
        public bool LobbyInfo;                       // subscribed to lobby_info
        public string SelectedPlayer, SelectionToken; // observers: from observer_select_player
        public JObject State, Customization;         // players: latest player_state / customization
        public float? FinishedRemainingTime;
        public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
    }

    public class Lobby
    {
        public string Code, Password;
        public int? CurrentLevel, PlayerLimit;
        public bool? Freeze;
        public float? TimeLimit;
        public double? ReferenceTime;                // server time of the last load_level
        public readonly Dictionary<string, JObject> SpawnData = new Dictionary<string, JObject>();
        public JToken CheckpointPositions;
        public string LastLevelStats;
    }

    public class RelayServer
    {
        // The lobby every client starts in (Plugin.LobbyCode's default, and what a player rejoins
        // on returning to the main menu); it always exists.
        public const string DefaultLobby = "000000";
        private readonly string observerKey;
        private readonly ProtoFrames proto;
        private readonly object gate = new object();
        private readonly List<Client> clients = new List<Client>();
        private readonly Dictionary<string, Lobby> lobbies = new Dictionary<string, Lobby>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private int nextId;

        public RelayServer(string observerKey, ProtoFrames proto)
        {
            this.observerKey = observerKey;
            this.proto = proto;
            lobbies[DefaultLobby] = new Lobby { Code = DefaultLobby };
        }

        private double Now => clock.Elapsed.TotalSeconds;
        private bool HasKey(Client c) => c.Kind == Kind.Observer || (!string.IsNullOrEmpty(observerKey) && c.Token == observerKey);
        private static void Log(string line) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");

        public Client Connect(WebSocket socket, string token, string from)
        {
            var c = new Client { Socket = socket, Token = token, Lobby = DefaultLobby };
            lock (gate) { c.Id = ++nextId; clients.Add(c); }
            Log($"[{c.Id}] connected from {from}");
            return c;
        }

        public void Disconnect(Client c)
        {
            bool resumedElsewhere;
            lock (gate) { clients.Remove(c); resumedElsewhere = clients.Any(o => o.Kind == Kind.Player && o.Name == c.Name); }
            Log($"[{c.Id}] disconnected ({c.Kind} {c.Name})");
            if (c.Kind == Kind.Player && !resumedElsewhere) ToObservers(c.Lobby, "player_disconnect", new JObject { ["PlayerName"] = c.Name, ["reason"] = "disconnected" });
            PushLobbyInfo();
        }

        // ---- sending ----

        private static string Frame(string type, JToken data) => new JObject { ["type"] = type, ["data"] = data }.ToString(Formatting.None);
        private void Send(Client c, string type, JToken data) => SendRaw(c, Encoding.UTF8.GetBytes(Frame(type, data)), WebSocketMessageType.Text);

        private void SendRaw(Client c, byte[] bytes, WebSocketMessageType kind)
        {
            c.SendLock.Wait();
            try { if (c.Socket.State == WebSocketState.Open) c.Socket.SendAsync(new ArraySegment<byte>(bytes), kind, true, CancellationToken.None).Wait(); }
            catch (Exception ex) { Log($"[{c.Id}] send failed: {ex.GetBaseException().Message}"); }
            finally { c.SendLock.Release(); }
        }

        private List<Client> Members(string lobby, Func<Client, bool> which)
        {
            lock (gate) return clients.Where(c => c.Lobby == lobby && which(c)).ToList();
        }

        private void SendTo(IEnumerable<Client> to, string type, JToken data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Frame(type, data));
            foreach (var c in to) SendRaw(c, bytes, WebSocketMessageType.Text);
        }

        private void ToObservers(string lobby, string type, JToken data, Client except = null) => SendTo(Members(lobby, c => c.Kind == Kind.Observer && c != except), type, data);
        private void ToPlayers(string lobby, string type, JToken data, Client except = null) => SendTo(Members(lobby, c => c.Kind == Kind.Player && c != except), type, data);
        private void ToAll(string lobby, string type, JToken data, Client except = null) => SendTo(Members(lobby, c => c.Kind != Kind.Unregistered && c != except), type, data);
        private void Error(Client c, string subtype, string reason) { Send(c, "error", new JObject { ["Subtype"] = subtype, ["Reason"] = reason }); Log($"[{c.Id}] error {subtype}: {reason}"); }
        private void ServerMessage(Client c, string subtype, string data) => Send(c, "server_message", new JObject { ["Subtype"] = subtype, ["Data"] = data });

        // ---- receiving ----

        public void OnText(Client c, string text)
        {
            var message = JObject.Parse(text);
            string type = (string)message["type"];
            JToken data = message["data"];
            JObject obj = data as JObject;
            switch (type)
            {
                case "resume": Resume(c, obj); break;
                case "register_observer": RegisterObserver(c, obj); break;
                case "join_lobby": JoinLobby(c, obj); break;
                case "time_sync_request":
                    Send(c, "time_sync_response", new JObject { ["t1"] = obj?["t1"], ["t2"] = Now });
                    break;
                case "subscribe_lobby_info":
                    c.LobbyInfo = true;
                    Send(c, "lobby_info", LobbyInfo(HasKey(c)));
                    break;
                case "unsubscribe_lobby_info": c.LobbyInfo = false; break;

                // Player state and events: the observer client handles these types.
                case "player_state":
                case "player_customization":
                case "item_change":
                case "item_state":
                case "item_constructed":
                case "rope_sync":
                case "game_event":
                case "player_event":
                case "player_left_joined":
                case "unauthorized_mod":
                case "mob_state":
                    if (c.Kind != Kind.Player) break;
                    Stamp(c, obj);
                    if (type == "player_state") TrackState(c, obj);
                    if (type == "player_customization") c.Customization = obj;
                    ToObservers(c.Lobby, type, data);
                    break;
                // These the player client handles as well, so the other players get them too.
                case "checkpoint_reached":
                case "global_game_event":
                    if (c.Kind != Kind.Player) break;
                    Stamp(c, obj);
                    ToAll(c.Lobby, type, data, except: c);
                    break;
                case "checkpoint_positions":
                    lock (gate) if (lobbies.TryGetValue(c.Lobby, out var l)) l.CheckpointPositions = data;
                    break;
                case "spawn_data_ack":
                    foreach (var level in obj?["Levels"] as JArray ?? new JArray())
                    {
                        // Players ack their lobby's data; an uploading observer may sit in another lobby.
                        List<Lobby> stores;
                        lock (gate) stores = lobbies.Values.Where(l => l.Code == c.Lobby || c.Kind == Kind.Observer).ToList();
                        bool matches = stores.Any(l => l.SpawnData.TryGetValue((string)level["LevelName"] ?? "", out var stored) && (string)stored["Hash"] == (string)level["ReceivedHash"]);
                        Log($"[{c.Id}] {c.Name} spawn data ack {level["LevelName"]}: {(matches ? "hash matches" : "hash differs")}");
                    }
                    break;

                case "observer_select_player":
                    if (c.Kind != Kind.Observer) break;
                    c.SelectedPlayer = (string)obj?["playerName"];
                    c.SelectionToken = (string)obj?["selectionToken"];
                    Log($"[{c.Id}] observer {c.Name} follows {c.SelectedPlayer}");
                    // The player client has no snapshot request; its "registered" handler is what
                    // asks for a full entity snapshot, so the selected player gets it again.
                    foreach (var p in Members(c.Lobby, p => p.Kind == Kind.Player && p.Name == c.SelectedPlayer))
                        Send(p, "registered", new JObject { ["clientType"] = "player", ["playerName"] = p.Name });
                    break;
                case "persistent_player_state_resync":
                    if (c.Kind != Kind.Observer) break;
                    foreach (var p in Members(c.Lobby, p => p.Kind == Kind.Player))
                        Send(p, "registered", new JObject { ["clientType"] = "player", ["playerName"] = p.Name });
                    break;

                // Observers' admin messages.
                case "admin_command":
                    if (!Admin(c, type)) break;
                    AdminCommand(c, (string)obj?["command"], obj?["args"] as JObject);
                    break;
                case "load_level":
                case "broadcast_message":
                    if (!Admin(c, type)) break;
                    AdminCommand(c, type, obj);
                    break;
                case "admin_player_command":
                    if (!Admin(c, type)) break;
                    AdminPlayerCommand(c, obj);
                    break;
                case "remote_message":
                    if (!Admin(c, type)) break;
                    RemoteMessage(c, obj);
                    break;
                case "spawn_data_upload":
                    if (!Admin(c, type)) break;
                    SpawnDataUpload(c, obj);
                    break;
                case "spawn_data_delete":
                    if (!Admin(c, type)) break;
                    SpawnDataDelete(c, obj);
                    break;
                default:
                    Log($"[{c.Id}] unhandled message type '{type}'");
                    break;
            }
        }

        // Binary frames come only from players: BinaryEnvelope with entity or persistent state.
        public void OnBinary(Client c, byte[] frame)
        {
            if (c.Kind != Kind.Player) return;
            if (!proto.TryOpen(frame, out int caseField, out byte[] batch, out byte[] rest))
            {
                foreach (var o in Members(c.Lobby, o => o.Kind == Kind.Observer)) SendRaw(o, frame, WebSocketMessageType.Binary);
                return;
            }
            if (caseField == proto.PersistentStateField)
            {
                byte[] stamped = proto.Rebuild(caseField, batch, rest, c.Name, c.Lobby, null);
                foreach (var o in Members(c.Lobby, o => o.Kind == Kind.Observer)) SendRaw(o, stamped, WebSocketMessageType.Binary);
            }
            else
            {
                // Entity state goes only to the observers following this player, with their token.
                foreach (var o in Members(c.Lobby, o => o.Kind == Kind.Observer && o.SelectedPlayer == c.Name))
                    SendRaw(o, proto.Rebuild(caseField, batch, rest, c.Name, c.Lobby, o.SelectionToken ?? ""), WebSocketMessageType.Binary);
            }
        }

        // Observers keep only messages whose LobbyCode is their lobby, and the player client does
        // not always fill LobbyCode or PlayerName, so the relay sets them from the connection.
        private static void Stamp(Client c, JObject obj)
        {
            if (obj == null) return;
            obj["LobbyCode"] = c.Lobby;
            if (string.IsNullOrEmpty((string)obj["PlayerName"])) obj["PlayerName"] = c.Name;
            if (obj["Data"] is JObject inner)
            {
                inner["LobbyCode"] = c.Lobby;
                if (string.IsNullOrEmpty((string)inner["PlayerName"])) inner["PlayerName"] = c.Name;
            }
        }

        private void TrackState(Client c, JObject state)
        {
            bool wasFinished = c.State != null && (bool?)c.State["IsFinished"] == true;
            c.State = state;
            if (!wasFinished && (bool?)state?["IsFinished"] == true)
            {
                Lobby l;
                lock (gate) lobbies.TryGetValue(c.Lobby, out l);
                c.FinishedRemainingTime = l != null ? Remaining(l) : null;
            }
            else if ((bool?)state?["IsFinished"] != true) c.FinishedRemainingTime = null;
        }

        private bool Admin(Client c, string type)
        {
            if (c.Kind == Kind.Observer) return true;
            Error(c, "observer_auth", $"{type} needs a registered observer");
            return false;
        }

        // ---- registration and lobbies ----

        private void Resume(Client c, JObject dto)
        {
            string name = (string)dto?["PlayerName"] ?? c.Token;
            if (string.IsNullOrEmpty(name)) { Error(c, "registration", "resume without PlayerName"); return; }
            List<Client> old;
            lock (gate) old = clients.Where(o => o != c && o.Kind == Kind.Player && o.Name == name).ToList();
            foreach (var o in old) { Log($"[{o.Id}] replaced by a new session of {name}"); try { o.Socket.Abort(); } catch { } }
            c.Kind = Kind.Player;
            c.Name = name;
            if (dto?["PlayerState"] is JObject state) c.State = state;
            if (dto?["Customization"] is JObject custom) c.Customization = custom;
            Send(c, "registered", new JObject { ["clientType"] = "player", ["playerName"] = name });
            Send(c, "sync_time", new JObject { ["serverTime"] = Now });
            Log($"[{c.Id}] registered player {name}");
            PushLobbyInfo();
        }

        private void RegisterObserver(Client c, JObject dto)
        {
            string key = (string)dto?["Key"];
            if (string.IsNullOrEmpty(observerKey) || key != observerKey)
            {
                Error(c, "observer_auth", "Invalid observer key");
                return;
            }
            c.Kind = Kind.Observer;
            c.Name = (string)dto["PlayerName"] ?? c.Token;
            string code = (string)dto["LobbyCode"];
            lock (gate) if (!string.IsNullOrEmpty(code) && lobbies.ContainsKey(code)) c.Lobby = code;
            // The relay sends player_state and mob_state as JSON, so neither protobuf form is agreed.
            Send(c, "registered", new JObject { ["clientType"] = "observer", ["playerName"] = c.Name, ["playerStateProtobuf"] = false, ["mobStateProtobuf"] = false });
            Send(c, "sync_time", new JObject { ["serverTime"] = Now });
            Log($"[{c.Id}] registered observer {c.Name} in lobby {c.Lobby}");
            SendInitialState(c);
            PushLobbyInfo();
        }

        private void SendInitialState(Client observer)
        {
            var players = Members(observer.Lobby, p => p.Kind == Kind.Player);
            Send(observer, "initial_state", new JObject
            {
                ["player_states"] = new JArray(players.Where(p => p.State != null).Select(p => p.State)),
                ["player_customizations"] = new JArray(players.Where(p => p.Customization != null).Select(p => p.Customization))
            });
            Send(observer, "level_stats", LevelStats(observer.Lobby));
        }

        private void JoinLobby(Client c, JObject dto)
        {
            string code = ((string)dto?["LobbyCode"])?.Trim();
            Lobby lobby;
            int count;
            lock (gate)
            {
                lobbies.TryGetValue(code ?? "", out lobby);
                count = clients.Count(o => o != c && o.Kind == Kind.Player && o.Lobby == code);
            }
            if (lobby == null) { Error(c, "lobby_join_result", $"Lobby {code} does not exist"); return; }
            if (!string.IsNullOrEmpty(lobby.Password) && !HasKey(c) && (string)dto["Password"] != lobby.Password)
            {
                Error(c, "lobby_join_result", $"Wrong password for lobby {code}");
                return;
            }
            if (c.Kind == Kind.Player && c.Lobby != code && lobby.PlayerLimit > 0 && count >= lobby.PlayerLimit)
            {
                Send(c, "lobby_full", new JObject { ["Limit"] = lobby.PlayerLimit, ["Count"] = count });
                Log($"[{c.Id}] {c.Name} refused: lobby {code} full ({count}/{lobby.PlayerLimit})");
                return;
            }

            string old = c.Lobby;
            c.Lobby = code;
            if (c.Kind == Kind.Player && old != code) ToObservers(old, "player_disconnect", new JObject { ["PlayerName"] = c.Name, ["reason"] = "left_lobby" });
            ServerMessage(c, "lobby_join_result", code);
            Send(c, "lobby_joined", new JObject { ["lobbyCode"] = code });
            Log($"[{c.Id}] {c.Kind} {c.Name ?? c.Token} joined lobby {code}");

            // A joining observer waits for the lobby's load_level as well (LobbyManagerUI.OnJoinClicked).
            if (c.Kind != Kind.Unregistered && lobby.CurrentLevel >= 0) Send(c, "load_level", LoadLevelPacket(lobby));
            if (c.Kind == Kind.Player)
            {
                SendSpawnData(new[] { c }, lobby, lobby.SpawnData.Values.ToList());
                if (c.Customization != null) ToObservers(code, "player_customization", c.Customization);
            }
            if (lobby.TimeLimit > 0 && lobby.ReferenceTime.HasValue)
                Send(c, "lobby_time_remaining", new JObject { ["LobbyCode"] = code, ["RemainingTime"] = Remaining(lobby) });
            if (c.Kind == Kind.Observer && old != code) SendInitialState(c);
            PushLobbyInfo();
        }

        private JObject LobbyInfo(bool withPasswords)
        {
            var list = new JArray();
            lock (gate)
            {
                foreach (var l in lobbies.Values)
                    list.Add(new JObject
                    {
                        ["LobbyCode"] = l.Code,
                        ["CurrentLevel"] = l.CurrentLevel,
                        ["Freeze"] = l.Freeze,
                        ["PlayerCount"] = clients.Count(c => c.Kind == Kind.Player && c.Lobby == l.Code),
                        ["ObserverCount"] = clients.Count(c => c.Kind == Kind.Observer && c.Lobby == l.Code),
                        ["PlayerLimit"] = l.PlayerLimit,
                        ["TimeLimit"] = l.TimeLimit,
                        ["SpawnDataLevels"] = new JArray(l.SpawnData.Keys.OrderBy(k => k)),
                        ["Password"] = withPasswords ? l.Password : null
                    });
            }
            return new JObject { ["Lobbies"] = list, ["Timestamp"] = (float)Now };
        }

        private void PushLobbyInfo()
        {
            List<Client> subscribers;
            lock (gate) subscribers = clients.Where(c => c.LobbyInfo).ToList();
            foreach (var c in subscribers) Send(c, "lobby_info", LobbyInfo(HasKey(c)));
        }

        // ---- observers' commands ----

        private Lobby TargetLobby(Client c, JObject dto)
        {
            string code = (string)dto?["LobbyCode"];
            if (string.IsNullOrEmpty(code)) code = c.Lobby;
            lock (gate) return lobbies.TryGetValue(code, out var l) ? l : null;
        }

        private void AdminCommand(Client c, string command, JObject args)
        {
            Log($"[{c.Id}] admin_command {command} from {c.Name}");
            switch (command)
            {
                case "create_lobby":
                {
                    string code = ((string)args?["LobbyCode"])?.Trim().ToUpperInvariant();
                    if (string.IsNullOrEmpty(code)) { Error(c, "lobby_join_result", "create_lobby without LobbyCode"); return; }
                    lock (gate)
                    {
                        if (lobbies.ContainsKey(code)) { Error(c, "lobby_join_result", $"Lobby {code} already exists"); return; }
                        lobbies[code] = new Lobby { Code = code, Password = string.IsNullOrEmpty((string)args["Password"]) ? null : (string)args["Password"] };
                    }
                    Log($"lobby {code} created");
                    break;
                }
                case "delete_lobby":
                {
                    string code = (string)args?["LobbyCode"];
                    if (code == DefaultLobby) { Error(c, "lobby_join_result", $"Lobby {DefaultLobby} cannot be deleted"); return; }
                    List<Client> members;
                    lock (gate)
                    {
                        if (code == null || !lobbies.Remove(code)) { Error(c, "lobby_join_result", $"Lobby {code} does not exist"); return; }
                        members = clients.Where(m => m.Lobby == code).ToList();
                    }
                    // Its members go back to the default lobby and are told so, as after a join.
                    foreach (var m in members) { m.Lobby = DefaultLobby; ServerMessage(m, "lobby_join_result", DefaultLobby); }
                    Log($"lobby {code} deleted");
                    break;
                }
                case "load_level":
                {
                    var lobby = TargetLobby(c, args);
                    if (lobby == null || args == null) { Error(c, "lobby_join_result", "load_level for an unknown lobby"); return; }
                    int level = (int?)args["LevelIndex"] ?? -1;
                    lobby.CurrentLevel = level >= 0 ? level : (int?)null;
                    if (args["Freeze"]?.Type == JTokenType.Boolean) lobby.Freeze = (bool)args["Freeze"];
                    if (args["PlayerLimit"]?.Type == JTokenType.Integer) lobby.PlayerLimit = (int)args["PlayerLimit"] > 0 ? (int)args["PlayerLimit"] : (int?)null;
                    if (args["TimeLimit"]?.Type is JTokenType.Float or JTokenType.Integer) lobby.TimeLimit = (float)args["TimeLimit"] > 0 ? (float)args["TimeLimit"] : (float?)null;
                    if (args["Password"]?.Type == JTokenType.String) lobby.Password = (string)args["Password"];
                    lobby.ReferenceTime = Now;
                    foreach (var p in Members(lobby.Code, p => p.Kind == Kind.Player)) p.FinishedRemainingTime = null;
                    var packet = LoadLevelPacket(lobby);
                    packet["LevelIndex"] = level;
                    // Players load; observers, the sending one too, follow (a freeze disables their inputs as well).
                    ToAll(lobby.Code, "load_level", packet);
                    if (lobby.TimeLimit > 0) ToAll(lobby.Code, "lobby_time_remaining", new JObject { ["LobbyCode"] = lobby.Code, ["RemainingTime"] = lobby.TimeLimit });
                    Log($"lobby {lobby.Code} load_level {level} freeze={lobby.Freeze} limit={lobby.PlayerLimit} time={lobby.TimeLimit}");
                    break;
                }
                case "broadcast_message":
                {
                    var lobby = TargetLobby(c, args);
                    if (lobby != null) ToAll(lobby.Code, "broadcast_message", args, except: c);
                    return;
                }
                default:
                    Error(c, "admin_command", $"Unknown admin command '{command}'");
                    return;
            }
            PushLobbyInfo();
        }

        private JObject LoadLevelPacket(Lobby l) => new JObject
        {
            ["LevelIndex"] = l.CurrentLevel ?? -1,
            ["Freeze"] = l.Freeze,
            ["PlayerLimit"] = l.PlayerLimit,
            ["LobbyCode"] = l.Code,
            ["TimeLimit"] = l.TimeLimit,
            ["RemainingTime"] = Remaining(l),
            ["ReferenceTime"] = l.ReferenceTime
        };

        private float? Remaining(Lobby l) => l.TimeLimit > 0 && l.ReferenceTime.HasValue ? Math.Max(0f, l.TimeLimit.Value - (float)(Now - l.ReferenceTime.Value)) : (float?)null;

        // Envelope {Subcommand, Data}; Data carries LobbyCode, TargetPlayerName and AllPlayers.
        private void AdminPlayerCommand(Client c, JObject envelope)
        {
            var target = envelope?["Data"] as JObject;
            var lobby = TargetLobby(c, target);
            if (lobby == null) { Error(c, "admin_player_command", "Unknown lobby"); return; }
            bool all = (bool?)target?["AllPlayers"] == true;
            string name = (string)target?["TargetPlayerName"];
            var to = Members(lobby.Code, p => p.Kind == Kind.Player && (all || p.Name == name));
            SendTo(to, "admin_player_command", envelope);
            Log($"[{c.Id}] admin_player_command {envelope["Subcommand"]} -> {(all ? "all players" : name)} in {lobby.Code} ({to.Count} sent)");
        }

        // RemoteMessageDTO: AllClients (players and observers), AllPlayers, or TargetPlayerName.
        private void RemoteMessage(Client c, JObject dto)
        {
            var lobby = TargetLobby(c, dto);
            if (lobby == null) return;
            bool allClients = (bool?)dto["AllClients"] == true, allPlayers = (bool?)dto["AllPlayers"] == true;
            string name = (string)dto["TargetPlayerName"];
            var to = Members(lobby.Code, m => m != c && (allClients ? m.Kind != Kind.Unregistered : m.Kind == Kind.Player && (allPlayers || m.Name == name)));
            SendTo(to, "remote_message", dto);
            Log($"[{c.Id}] remote_message -> {(allClients ? "all clients" : allPlayers ? "all players" : name)} in {lobby.Code} ({to.Count} sent)");
        }

        // ---- spawn data ----

        private void SpawnDataUpload(Client c, JObject dto)
        {
            var lobby = TargetLobby(c, dto);
            string level = (string)dto?["LevelName"];
            if (lobby == null || string.IsNullOrEmpty(level) || string.IsNullOrEmpty((string)dto["DataBase64Gzip"])) { Error(c, "spawn_data", "spawn_data_upload needs LevelName, DataBase64Gzip and a known lobby"); return; }
            var entry = new JObject { ["LevelName"] = level, ["Hash"] = dto["Hash"], ["DataBase64Gzip"] = dto["DataBase64Gzip"], ["LobbyCode"] = lobby.Code };
            lock (gate) lobby.SpawnData[level] = entry;
            Log($"[{c.Id}] spawn data for {level} stored in lobby {lobby.Code} (hash {dto["Hash"]})");
            // The lobby's players and observers (the uploader too) get it as spawn_data_bulk; the
            // players answer with spawn_data_ack.
            SendSpawnData(Members(lobby.Code, m => m.Kind != Kind.Unregistered).Union(new[] { c }), lobby, new List<JObject> { entry });
            ServerMessage(c, "message", $"Spawn data for {level} stored for lobby {lobby.Code}");
            PushLobbyInfo();
        }

        private void SpawnDataDelete(Client c, JObject dto)
        {
            var lobby = TargetLobby(c, dto);
            string level = (string)dto?["LevelName"];
            bool removed;
            lock (gate) removed = lobby != null && level != null && lobby.SpawnData.Remove(level);
            if (!removed) { Error(c, "spawn_data", $"No spawn data for {level}"); return; }
            Log($"[{c.Id}] spawn data for {level} deleted from lobby {lobby.Code}");
            SendTo(Members(lobby.Code, m => m.Kind != Kind.Unregistered).Union(new[] { c }), "spawn_data_deleted", new JObject { ["LevelName"] = level, ["LobbyCode"] = lobby.Code });
            PushLobbyInfo();
        }

        private void SendSpawnData(IEnumerable<Client> to, Lobby lobby, List<JObject> levels)
        {
            if (levels.Count == 0) return;
            SendTo(to, "spawn_data_bulk", new JObject { ["LobbyCode"] = lobby.Code, ["Levels"] = new JArray(levels) });
        }

        // ---- once a second: run states and per-level counts ----

        public void Tick()
        {
            List<Lobby> all;
            lock (gate) all = lobbies.Values.ToList();
            foreach (var lobby in all)
            {
                var players = Members(lobby.Code, p => p.Kind == Kind.Player && p.State != null);
                if (players.Count > 0)
                {
                    var states = new JArray(players.Select(p => new JObject
                    {
                        ["PlayerName"] = p.Name,
                        ["LevelName"] = p.State["LevelName"],
                        ["LobbyCode"] = lobby.Code,
                        ["Timestamp"] = p.State["Timestamp"],
                        ["Position"] = p.State["Position"],
                        ["LastCheckpoint"] = p.State["LastCheckpoint"],
                        ["MaxHeight"] = p.State["MaxHeight"],
                        ["IsDead"] = p.State["CharacterSyncData"]?["isDead"] ?? false,
                        ["IsFinished"] = p.State["IsFinished"],
                        ["FinishedRemainingTime"] = p.FinishedRemainingTime
                    }));
                    ToAll(lobby.Code, "players_run_states", states);
                }
                var stats = LevelStats(lobby.Code);
                string text = stats.ToString(Formatting.None);
                if (text != lobby.LastLevelStats)
                {
                    lobby.LastLevelStats = text;
                    ToObservers(lobby.Code, "level_stats", stats);
                }
            }
        }

        private JObject LevelStats(string lobby)
        {
            var counts = new JObject();
            foreach (var g in Members(lobby, p => p.Kind == Kind.Player).GroupBy(p => (string)p.State?["LevelName"] ?? ""))
                counts[g.Key] = g.Count();
            return new JObject { ["LevelPlayerCounts"] = counts };
        }
    }
}
