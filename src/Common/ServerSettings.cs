/*
 * Keeps chosen BepInEx config entries and free-text values on each client in step with the game
 * server's copy, over the game's direct (ZRpc) and routed (ZRoutedRpc) connections. Update, called
 * regularly, notices when ZRoutedRpc.instance changes and then registers handlers; a client asks
 * the server and stores its own values in _own and the server's in _server while applying the
 * latter without saving. On the server, local changes and admins' edits are pushed to peers at
 * most every half second, and texts are packed, gzipped when long, split into 64 KB parts and
 * paced by each socket's send queue. A Harmony patch on ConfigFile.Save writes the player's own
 * values to the file, and a file watcher reloads the config a second after edits. Guarded pieces
 * and recipes are switched off while the server is still being checked or lacks the mod.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LandeNo.Shared
{
    // Shared settings: what the server sets for a mod reaches every player on the server.
    // A dedicated server's settings go to the connected players (and to anyone who joins), an
    // admin's edit of a synced setting goes to the server, and free text travels the same way.
    internal sealed class ServerSettings : IDisposable
    {
        /// <summary>
        /// Written first in the hello; the client keeps the server's number, and CanEditServer
        /// needs it to be at least 1.
        /// </summary>
        private const int Protocol = 2;

        /// <summary>
        /// Seconds between pushes from the server; OnChanged sends at once when the gap has passed,
        /// otherwise it marks the change pending and Update sends it later.
        /// </summary>
        private const float ChangeSendGap = 0.5f;

        // How long to wait for a server's answer before deciding this server doesn't have the mod.
        private const float AnswerWait = 20f;

        /// <summary>
        /// Seconds of quiet after the last watcher event before ReloadFile runs; a failed read of a
        /// file that still exists retries after the same wait.
        /// </summary>
        private const float FileWait = 1f;

        // Free text moves in parts of this size.
        private const int PartSize = 65536;
        // Text over 1 KB goes through gzip.
        private const int CompressFrom = 1024;
        // Over this the host says so.
        private const int WarnBytes = 256 * 1024;
        // The most a socket's send queue may hold while pacing.
        private const int PaceBelow = 10 * 1024;
        // Texts larger than this aren't sent.
        private const int MaxBytes = 8 * 1024 * 1024;

        /// <summary>
        /// Names of the two routed RPCs: values sent to one peer, and a client's ask. Both are
        /// built from the guid so that each mod's names differ.
        /// </summary>
        private readonly string _send, _ask;
        /// <summary>
        /// Names of the direct RPCs, registered per connection: the server listens for ask, edit
        /// and text ask, and the client listens for hello, values, text and again.
        /// </summary>
        private readonly string _dAsk, _dHello, _dSend, _edit,
            _dTextAsk, _dText, _dAgain;
        private readonly ConfigFile _config;
        private readonly ManualLogSource _log;
        private readonly string _name;
        /// <summary>
        /// The routed rpc the handlers sit on; Update compares it by reference with
        /// ZRoutedRpc.instance to notice a connection starting, ending or being replaced.
        /// </summary>
        private ZRoutedRpc _registeredOn;
        /// <summary>
        /// _applying mutes OnChanged while this class writes values itself; _reloading marks a
        /// config file reload, so that values reloaded from the file are kept as the player's own
        /// and aren't sent to the server as an admin's edit.
        /// </summary>
        private bool _applying, _reloading;
        /// <summary>
        /// Set by OnChanged on the server when a push has to wait for _nextChangeSend; cleared by
        /// SendChange.
        /// </summary>
        private bool _changePending;
        private float _nextChangeSend;
        /// <summary>
        /// The protocol number from the server's hello, or 0 until one arrives.
        /// </summary>
        private int _serverProtocol;
        // True once this client has direct RPCs with the server (so the routed round is skipped).
        private bool _directSeen;

        /// <summary>
        /// Stays NotConnected on the server itself, because Register never sets it there;
        /// CanEditServer covers the server through IsServer.
        /// </summary>
        public ServerMod Server { get; private set; } = ServerMod.NotConnected;
        public string ServerVersion { get; private set; }
        public string Version { get; }

        /// <summary>
        /// True while any server value is held; Restore clears it when the connection ends.
        /// </summary>
        public bool FromServer => _server.Count > 0;

        /// <summary>
        /// Each key appears at most once: AddText drops an earlier text under the same key.
        /// </summary>
        private readonly List<SyncedText> _texts = new List<SyncedText>();
        // Per peer, the text keys it asked for.
        private readonly Dictionary<ZRpc, HashSet<string>> _textPeers = new Dictionary<ZRpc, HashSet<string>>();

        // Pieces and recipes this mod offers, turned off on this client while connected to a
        // server that doesn't have this mod.
        private readonly List<GameObject> _guardedPieces = new List<GameObject>();
        private readonly List<Recipe> _guardedRecipes = new List<Recipe>();

        /// <summary>
        /// Raised by SetServer only when the state or the server's version changes; exceptions
        /// thrown by handlers are logged and then ignored.
        /// </summary>
        public event Action ServerChanged;

        // Whether this player may change the server's settings: on the server itself, or as an
        // admin with the server running this mod.
        public bool CanEditServer => IsServer || (Server == ServerMod.Installed && _serverProtocol >= 1
            && ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost());

        /// <summary>
        /// Each instance is added to Live. The Save patch is static and shared by every live
        /// instance, so the first instance installs it and Dispose removes it with the last.
        /// </summary>
        public ServerSettings(string guid, ConfigFile config, ManualLogSource log)
        {
            _send = guid + ".settings";
            _ask = guid + ".settings.ask";
            _dAsk = guid + ".settings.d.ask";
            _dHello = guid + ".settings.d.hello";
            _dSend = guid + ".settings.d.values";
            _edit = guid + ".settings.d.edit";
            _dTextAsk = guid + ".settings.d.textask";
            _dAgain = guid + ".settings.d.again";
            _dText = guid + ".settings.d.text";
            _config = config;
            _log = log;

            // PluginOf falls back to null when nothing matches; the name then becomes the guid and
            // Version becomes "".
            var self = PluginOf(guid);
            _name = self?.Name ?? guid;
            Version = self?.Version?.ToString() ?? "";

            Live.Add(this);
            if (Live.Count == 1) PatchSave();
            WatchFile();
        }

        /// <summary>
        /// Only entries passed here are synced. A null or already added entry is returned
        /// unchanged, so adding the same entry twice doesn't subscribe it twice.
        /// </summary>
        public ConfigEntry<T> Add<T>(ConfigEntry<T> entry)
        {
            if (entry == null || _entries.Contains(entry)) return entry;
            _entries.Add(entry);
            entry.SettingChanged += OnChanged;
            GiveManagerAttributes(entry);
            return entry;
        }

        // Gives the entry a ConfigurationManagerAttributes tag, so ShowReadOnly can grey it.
        private static void GiveManagerAttributes(ConfigEntryBase entry)
        {
            var desc = entry.Description;
            // Skips entries with no description or with ConfigDescription.Empty, a single instance
            // whose tags every entry using it would share.
            if (desc == null || ReferenceEquals(desc, ConfigDescription.Empty)) return;
            var tags = desc.Tags ?? new object[0];
            // A tag of any class named ConfigurationManagerAttributes counts, including one from
            // another assembly, and ShowReadOnly then writes to that tag instead.
            if (tags.Any(IsManagerAttributes)) return;
            try
            {
                var a = new ConfigurationManagerAttributes();
                // The new tag goes first, and existing tags keep their order after it.
                tags = new object[] { a }.Concat(tags).ToArray();
                // Tags has no setter, so its backing field is set through reflection; if the field
                // isn't found, or setting it throws, the description keeps its old tags.
                AccessTools.Field(typeof(ConfigDescription), "<Tags>k__BackingField")
                    ?.SetValue(desc, tags);
            }
            catch (Exception) { }
        }

        // A bound entry that syncs with the server: its description says so.
        public ConfigEntry<T> Bind<T>(string section, string key, T value, string description, AcceptableValueBase range = null, params object[] tags)
        {
            // The marker is only appended when missing, so a description that already has it isn't
            // changed.
            if (!description.Contains("[Synced with Server]"))
                description += " [Synced with Server]";
            // A null tags array becomes an empty one before the entry is bound and passed on to
            // Add.
            return Add(_config.Bind(section, key, value, new ConfigDescription(description, range, tags ?? new object[0])));
        }

        /// <summary>
        /// Replaces an earlier prefab with the same name, and also drops destroyed ones, which
        /// compare equal to null in Unity. Guard then applies the current server state to the new
        /// prefab right away.
        /// </summary>
        public void NeedsServer(GameObject piecePrefab)
        {
            if (piecePrefab == null) return;
            _guardedPieces.RemoveAll(p => p == null || p.name == piecePrefab.name);
            _guardedPieces.Add(piecePrefab);
            Guard();
        }

        public void NeedsServer(Recipe recipe)
        {
            if (recipe == null) return;
            // Counts as the same recipe: the same object, or, when the new recipe has a non-empty
            // name, any recipe with that name.
            _guardedRecipes.RemoveAll(r => r == null || r == recipe || (!string.IsNullOrEmpty(recipe.name) && r.name == recipe.name));
            _guardedRecipes.Add(recipe);
            Guard();
        }

        // Free text: an own way to read it (own) and a way to use it (use), sent by the server to
        // the players who ask for it.
        public void AddText(string key, Func<string> own, Action<string> use)
        {
            if (string.IsNullOrEmpty(key) || own == null || use == null)
            {
                _log?.LogError("AddText needs a key, own and use");
                return;
            }
            _texts.RemoveAll(x => x.Key == key);
            var text = new SyncedText { Key = key, Own = own, Use = use };
            _texts.Add(text);
            // The mod's own text is handed to use at once, so use already has a value before any
            // answer from the server.
            Give(text, OwnText(text));

            // When a client is already connected, AskServer ran before this text existed, so the
            // text handler is registered here and the texts are asked for again.
            var server = ZNet.instance != null && !IsServer ? ZNet.instance.GetServerPeer()?.m_rpc : null;
            if (_registeredOn != null && server != null)
            {
                server.Register<ZPackage>(_dText, OnText);
                AskTexts(server);
            }
        }

        // The mod changed one of its own texts: the packed copy is stale, and the server resends
        // it to the players who asked for it.
        public void TextChanged(string key)
        {
            // Unknown keys are ignored. Clearing Packed makes the next send rebuild the bytes from
            // own.
            var text = _texts.FirstOrDefault(x => x.Key == key);
            if (text == null) return;
            text.Packed = null;
            // While the server's copy applies, the mod's own text isn't handed to use and the
            // server's copy stays.
            if (!text.FromServer) Give(text, OwnText(text));
            if (IsServer)
            {
                // Only the server queues a resend; Update sends it after the gap, to the peers
                // that asked for this key.
                text.Pending = true;
                _textPending = true;
            }
        }

        public bool TextFromServer(string key) => _texts.Any(x => x.Key == key && x.FromServer);

        private bool _textPending;
        private float _nextTextSend;
        private bool _readOnlyShown;

        public void Update()
        {
            var rpc = ZRoutedRpc.instance;
            // A new, replaced or vanished routed rpc means a new connection or none. Everything
            // tied to the old one is undone before the new rpc gets its handlers.
            if (!ReferenceEquals(rpc, _registeredOn))
            {
                Unregister();
                Restore();
                RestoreTexts(true);
                _changePending = false;
                _textPending = false;
                SetServer(ServerMod.NotConnected, null, 0);
                if (rpc != null) Register(rpc);
            }

            var now = Time.unscaledTime;
            if (_changePending && now >= _nextChangeSend) SendChange();
            if (_textPending && now >= _nextTextSend) SendTexts();
            // Pump keeps feeding text parts that the socket couldn't take earlier.
            if (_outbox.Count > 0) Pump();

            // No answer, no mod.
            if (Server == ServerMod.Checking && _askedAt >= 0 && now - _askedAt > AnswerWait)
            {
                if (_guardedPieces.Count + _guardedRecipes.Count > 0)
                    _log?.LogWarning("The server didn't answer: " + _name + " isn't installed there (or its copy is older than 2026-10-11), so its pieces and items can't be made on this server.");
                else
                    _log?.LogInfo("The server didn't answer: " + _name + " isn't installed there, or its copy is older" + (FromServer ? " (its settings apply)." : " (your own settings apply)."));
                // SetServer resets _askedAt to -1, so this doesn't repeat.
                SetServer(ServerMod.Missing, null, 0);
            }

            // Watcher events arrive on another thread and only set a flag. Each new event pushes
            // the reload a second later, so a burst of writes leads to one reload.
            if (_fileTouched) { _fileTouched = false; _reloadAt = now + FileWait; }
            if (_reloadAt >= 0 && now >= _reloadAt)
            {
                _reloadAt = -1;
                ReloadFile();
            }

            // Checked once a second, because this player's admin status can change while the
            // server's values apply.
            if (FromServer && now >= _nextAdminCheck)
            {
                _nextAdminCheck = now + 1f;
                ShowReadOnly();
            }
        }

        private float _nextAdminCheck;

        /// <summary>
        /// Own values and texts go back as in Update, but use isn't called for texts, because the
        /// instance is going away.
        /// </summary>
        public void Dispose()
        {
            Unregister();
            Restore();
            RestoreTexts(give: false);
            SetServer(ServerMod.NotConnected, null, 0);
            foreach (var e in _entries) Unsubscribe(e);
            _entries.Clear();
            _texts.Clear();
            try { _watcher?.Dispose(); } catch (Exception) { }
            _watcher = null;
            Live.Remove(this);
            if (Live.Count == 0) UnpatchSave();
        }

        /// <summary>
        /// Handlers already stored under these names are removed first, so the routed table holds
        /// only this instance's handlers.
        /// </summary>
        private void Register(ZRoutedRpc rpc)
        {
            Forget(rpc, _send);
            Forget(rpc, _ask);
            rpc.Register<ZPackage>(_send, OnRoutedValues);
            rpc.Register(_ask, OnRoutedAsk);
            rpc.m_onNewPeer += OnNewPeer;
            _registeredOn = rpc;

            // Peers that connected before this registration never got the hello; they get the
            // server's direct handlers now and are told to ask again.
            if (IsServer)
            {
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    ListenTo(peer);
                    if (peer != null) peer.m_rpc?.Invoke(_dAgain);
                }
            }
            else if (ZNet.instance != null)
            {
                // A client starts in Checking state, which turns guarded pieces off until the
                // hello arrives or the wait runs out.
                SetServer(ServerMod.Checking, null, 0);
                if (ZNet.instance.GetServerPeer() != null) AskServer();
                // Otherwise the server peer arrives later and OnNewPeer asks.
            }
        }

        /// <summary>
        /// Removes the routed handlers and every direct handler on every peer, and drops all
        /// per-connection state, including unfinished text sends.
        /// </summary>
        private void Unregister()
        {
            if (_registeredOn == null) return;
            _registeredOn.m_onNewPeer -= OnNewPeer;
            Forget(_registeredOn, _send);
            Forget(_registeredOn, _ask);
            if (ZNet.instance != null)
                foreach (var peer in ZNet.instance.GetPeers())
                    if (peer?.m_rpc != null)
                        foreach (var n in new[] { _dAsk, _dHello, _dSend, _edit,
                            _dTextAsk, _dText, _dAgain }) ForgetDirect(peer.m_rpc, n);
            _directPeers.Clear();
            _textPeers.Clear();
            _outbox.Clear();
            _directSeen = false;
            _registeredOn = null;
        }

        // Removes a routed RPC's handler from the routed rpc's function table, if there is one.
        private static void Forget(ZRoutedRpc rpc, string name)
        {
            // The function table is keyed by the name's stable hash; if the field or entry doesn't
            // exist, nothing happens.
            var fns = AccessTools.Field(typeof(ZRoutedRpc), "m_functions")?.GetValue(rpc) as System.Collections.IDictionary;
            fns?.Remove(name.GetStableHashCode());
        }

        // The same for a direct connection's function table.
        private static void ForgetDirect(ZRpc rpc, string name)
        {
            var fns = AccessTools.Field(typeof(ZRpc), "m_functions")?.GetValue(rpc) as System.Collections.IDictionary;
            fns?.Remove(name.GetStableHashCode());
        }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Fires for each new peer on both sides: the server greets the peer, and a client reacts
        /// only when the new peer is the server.
        /// </summary>
        private void OnNewPeer(long uid)
        {
            if (IsServer)
            {
                var peer = ZNet.instance.GetPeer(uid);
                ListenTo(peer);
                if (peer?.m_rpc != null) SendDirect(peer.m_rpc);
                // The routed values also go out, for a peer that doesn't take part in the direct
                // round.
                SendRouted(uid);
            }
            else if (ZNet.instance != null)
            {
                var server = ZNet.instance.GetServerPeer();
                if (server != null && server.m_uid == uid) AskServer();
            }
        }

        /// <summary>
        /// Server-side handlers for one connection. A null peer or rpc is skipped.
        /// </summary>
        private void ListenTo(ZNetPeer peer)
        {
            if (peer?.m_rpc == null) return;
            peer.m_rpc.Register(_dAsk, OnDirectAsk);
            peer.m_rpc.Register<ZPackage>(_edit, OnEdit);
            peer.m_rpc.Register<ZPackage>(_dTextAsk, OnTextAsk);
        }

        /// <summary>
        /// Recording the connection makes SendChange send later pushes to it directly instead of by
        /// routing.
        /// </summary>
        private void OnDirectAsk(ZRpc rpc)
        {
            if (!IsServer) return;
            _directPeers.Add(rpc);
            SendDirect(rpc);
        }

        private void OnRoutedAsk(long sender)
        {
            if (IsServer) SendRouted(sender);
        }

        // Hello + values over the direct connection.
        private void SendDirect(ZRpc rpc)
        {
            var pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(Version);
            rpc.Invoke(_dHello, pkg);
            if (_entries.Count > 0) rpc.Invoke(_dSend, Values());
        }

        // The routed round, for a peer this mod has no direct connection with.
        private void SendRouted(long target)
        {
            // Nothing is sent when there are no entries, so a routed receiver never gets an empty
            // list.
            if (ZRoutedRpc.instance == null || _entries.Count == 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(target, _send, Values());
        }

        /// <summary>
        /// The format is a count, then section, key and value text for each entry; TakeValues reads
        /// them back in the same order.
        /// </summary>
        private ZPackage Values()
        {
            var pkg = new ZPackage();
            pkg.Write(_entries.Count);
            foreach (var e in _entries)
            {
                pkg.Write(e.Definition.Section);
                pkg.Write(e.Definition.Key);
                pkg.Write(TomlTypeConverter.ConvertToString(e.BoxedValue, e.SettingType));
            }
            return pkg;
        }

        /// <summary>
        /// Registers the client's handlers on the server connection, then asks by the direct route,
        /// asks for texts, and asks by the routed route; an exception from the routed ask is
        /// dropped. _askedAt starts the 20 s wait.
        /// </summary>
        private void AskServer()
        {
            var server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server?.m_rpc == null) return;
            _askedAt = Time.unscaledTime;
            server.m_rpc.Register<ZPackage>(_dHello, OnDirectHello);
            server.m_rpc.Register<ZPackage>(_dSend, OnDirectValues);
            server.m_rpc.Register<ZPackage>(_dText, OnText);
            server.m_rpc.Register(_dAgain, OnAskAgain);
            server.m_rpc.Invoke(_dAsk);
            AskTexts(server.m_rpc);

            try { ZRoutedRpc.instance?.InvokeRoutedRPC(server.m_uid, _ask); }
            catch (Exception) { }
        }

        /// <summary>
        /// True only on a client, and only for the server's own connection, so values and texts
        /// from other peers are ignored.
        /// </summary>
        private static bool IsServerConnection(ZRpc rpc) => !IsServer && ZNet.instance?.GetServerPeer()?.m_rpc == rpc;

        // The server asks its peers to ask again (it registered its handlers after they connected).
        private void OnAskAgain(ZRpc rpc)
        {
            if (!IsServerConnection(rpc)) return;
            rpc.Invoke(_dAsk);
            AskTexts(rpc);
        }

        /// <summary>
        /// The warning is skipped when the version matches the one already known, so repeated
        /// hellos from the same server warn once.
        /// </summary>
        private void OnDirectHello(ZRpc rpc, ZPackage pkg)
        {
            if (!IsServerConnection(rpc)) return;
            try
            {
                var protocol = pkg.ReadInt();
                var version = pkg.ReadString();
                if (version != Version && version != ServerVersion)
                    _log?.LogWarning("The server has " + _name + " " + version + ", you have " + Version + ": some things may not match. Use the same version as the server.");
                // From now on routed values are ignored, because the direct ones take over.
                _directSeen = true;
                SetServer(ServerMod.Installed, version, protocol);
            }
            catch (Exception x) { _log?.LogWarning("Could not read the server's hello: " + x.Message); }
        }

        private void OnDirectValues(ZRpc rpc, ZPackage pkg)
        {
            if (!IsServerConnection(rpc)) return;
            TakeValues(pkg);
        }

        // Only before the server's own direct answer has been heard.
        private void OnRoutedValues(long sender, ZPackage pkg)
        {
            // Routed values count only when they come from the server's peer id, and only until a
            // direct hello has been heard.
            if (_directSeen || IsServer) return;
            var server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server != null && server.m_uid == sender) TakeValues(pkg);
        }

        /// <summary>
        /// Unknown keys and values that fail to convert are skipped. The player's value is stored
        /// in _own the first time only; for example, own 5 with server values 10 and then 12 keeps
        /// 5 in _own.
        /// </summary>
        private void TakeValues(ZPackage pkg)
        {
            try
            {
                var n = pkg.ReadInt();
                var changed = new List<string>();
                for (var i = 0; i < n; i++)
                {
                    var section = pkg.ReadString();
                    var key = pkg.ReadString();
                    var text = pkg.ReadString();
                    var entry = _entries.FirstOrDefault(x => x.Definition.Section == section && x.Definition.Key == key);
                    if (entry == null) continue;

                    object value;
                    try { value = TomlTypeConverter.ConvertToValue(text, entry.SettingType); }
                    catch (Exception) { continue; }

                    if (!_own.ContainsKey(entry)) _own[entry] = entry.BoxedValue;
                    _server[entry] = value;
                    // Unchanged values aren't applied again, and only changed ones are listed in
                    // the log.
                    if (!Equals(entry.BoxedValue, value))
                    {
                        Apply(entry, value);
                        changed.Add(section + "/" + key + " = " + text);
                    }
                }
                _log?.LogInfo("Settings from the server apply while you play here (" + _server.Count + ")" + (changed.Count > 0 ? ": " + string.Join(", ", changed.ToArray()) : ""));
                // The entries are greyed if this player can't edit them.
                ShowReadOnly();
            }
            catch (Exception x) { _log?.LogWarning("Could not read the server's settings: " + x.Message); }
        }

        // Sets a value without saving the config file.
        private void Apply(ConfigEntryBase e, object value)
        {
            var save = _config.SaveOnConfigSet;
            _applying = true;
            try { _config.SaveOnConfigSet = false; e.BoxedValue = value; }
            finally { _config.SaveOnConfigSet = save; _applying = false; }
        }

        // Put the player's own values back.
        private void Restore()
        {
            // Without server values there is nothing to undo; otherwise each overridden entry gets
            // the player's stored value back.
            if (_server.Count == 0) return;
            foreach (var kv in _own) Apply(kv.Key, kv.Value);
            _own.Clear();
            _server.Clear();
            ShowReadOnly();
            _log?.LogInfo("Your own settings apply again");
        }

        private void OnChanged(object sender, EventArgs args)
        {
            // Writes made by Apply come back through this handler and are ignored here.
            if (_applying) return;
            var e = sender as ConfigEntryBase;
            if (e == null) return;

            // For a server-held entry, the shown value always snaps back to the server's. An
            // admin's edit travels to the server, which then pushes the new value back to
            // everyone.
            if (_server.TryGetValue(e, out var serverValue))
            {
                // A server setting: keep what the server set. An admin's edit goes to the server,
                // anyone else's is kept as their own value (the Save patch writes it to their file).
                if (!_reloading && CanEditServer) SendEdit(e);
                else _own[e] = e.BoxedValue;
                Apply(e, serverValue);
                return;
            }

            // For example, with two changes 0.2 s apart, the first goes out at once and the second
            // waits until Update reaches the end of the half-second gap.
            if (IsServer)
            {
                _changePending = true;
                if (Time.unscaledTime >= _nextChangeSend) SendChange();
            }
        }

        /// <summary>
        /// The gap restarts even when this isn't the server. Peers that asked directly get values
        /// directly, and the others get them by routing.
        /// </summary>
        private void SendChange()
        {
            _changePending = false;
            _nextChangeSend = Time.unscaledTime + ChangeSendGap;
            if (!IsServer) return;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer?.m_rpc == null) continue;
                if (_directPeers.Contains(peer.m_rpc)) { if (_entries.Count > 0) peer.m_rpc.Invoke(_dSend, Values()); }
                else SendRouted(peer.m_uid);
            }
        }

        // An admin sends their edits to the server.
        private void SendEdit(ConfigEntryBase e)
        {
            // Without a server connection the edit is dropped, and the value stays the server's.
            var server = ZNet.instance?.GetServerPeer();
            if (server?.m_rpc == null) return;
            var pkg = new ZPackage();
            pkg.Write(e.Definition.Section);
            pkg.Write(e.Definition.Key);
            pkg.Write(TomlTypeConverter.ConvertToString(e.BoxedValue, e.SettingType));
            server.m_rpc.Invoke(_edit, pkg);
            _log?.LogInfo("Asked the server to set " + e.Definition.Section + "/" + e.Definition.Key);
        }

        /// <summary>
        /// Admin rights are checked by the socket's host name against the server's admin list. A
        /// player who isn't an admin gets the current values back, which resets what they see.
        /// </summary>
        private void OnEdit(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                if (!IsServer) return;
                var hostName = rpc.GetSocket()?.GetHostName() ?? "";
                var player = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_rpc == rpc);
                var section = pkg.ReadString();
                var key = pkg.ReadString();
                var text = pkg.ReadString();
                if (!ZNet.instance.IsAdmin(hostName))
                {
                    _log?.LogWarning((player?.m_playerName ?? hostName) + " tried to change " + section + "/" + key + " but isn't on the admin list");
                    if (_entries.Count > 0) rpc.Invoke(_dSend, Values());
                    return;
                }
                var entry = _entries.FirstOrDefault(x => x.Definition.Section == section && x.Definition.Key == key);
                if (entry == null) return;
                // Setting the value fires OnChanged on the server, which pushes it to every peer;
                // a conversion failure lands in the catch.
                entry.BoxedValue = TomlTypeConverter.ConvertToValue(text, entry.SettingType);
                _log?.LogInfo("Admin " + (player?.m_playerName ?? hostName) + " set " + section + "/" + key + " = " + text);
            }
            catch (Exception x) { _log?.LogWarning("Could not take an admin's change: " + x.Message); }
        }

        // Greys this mod's settings in the configuration manager while the server's values apply
        // and this player can't edit them.
        private void ShowReadOnly()
        {
            // Acts only when the state changes; ReadOnly becomes true, or null again, on every
            // matching tag of each entry.
            var readOnly = FromServer && !CanEditServer;
            if (readOnly == _readOnlyShown) return;
            _readOnlyShown = readOnly;
            foreach (var e in _entries)
                foreach (var tag in e.Description?.Tags ?? new object[0])
                {
                    if (!IsManagerAttributes(tag)) continue;
                    // The field is found by reflection, so a tag of another class with the same
                    // name works too; failures are ignored.
                    try { AccessTools.Field(tag.GetType(), "ReadOnly")?.SetValue(tag, readOnly ? (object)true : null); }
                    catch (Exception) { }
                }
        }

        private static bool IsManagerAttributes(object tag) => tag != null && tag.GetType().Name == "ConfigurationManagerAttributes";

        /// <summary>
        /// -1 means no ask is waiting for an answer.
        /// </summary>
        private float _askedAt = -1;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>
        /// The player's own values, kept only for entries the server overrides; BeforeSave writes
        /// these to the file.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, object> _own = new Dictionary<ConfigEntryBase, object>();
        /// <summary>
        /// The server's values; any entry in here makes OnChanged snap the value back to this one.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, object> _server = new Dictionary<ConfigEntryBase, object>();
        /// <summary>
        /// Null when the method isn't found, in which case Guard doesn't rebuild the list.
        /// </summary>
        private static readonly MethodInfo UpdateAvailablePieces = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
        /// <summary>
        /// Every instance that hasn't been disposed; the static Save patch finds the instances for
        /// a ConfigFile through this list.
        /// </summary>
        private static readonly List<ServerSettings> Live = new List<ServerSettings>();
        private static Harmony _saveHarmony;

        private sealed class ConfigurationManagerAttributes
        {
            /// <summary>
            /// Written by ShowReadOnly through reflection, like the field of any tag with this
            /// class name.
            /// </summary>
            public bool? ReadOnly;
        }
        /// <summary>
        /// State of one free text on both sides: the server's cached bytes, and the client's partly
        /// received parts.
        /// </summary>
        private sealed class SyncedText
        {
            public string Key;
            public Func<string> Own;
            public Action<string> Use;
            public string Given;     // What was given last, so the same thing isn't applied twice
            public bool FromServer;
            public bool Pending;     // Sent to the peers who asked for it on the next round
            public byte[] Packed;    // Compressed and framed, cached until someone changes it
            public bool TooBig;      // Too big to send
            public MemoryStream Incoming;  // Being assembled from the server's parts
            /// <summary>
            /// The index of the part expected next; OnText rejects any other index.
            /// </summary>
            public int NextPart;
        }

        // One text to one peer, sent part by part as the socket drains.
        private readonly List<Sending> _outbox = new List<Sending>();
        /// <summary>
        /// An unfinished send of one text to one connection; Pump removes it when all parts are out
        /// or the peer is gone.
        /// </summary>
        private sealed class Sending
        {
            public ZRpc Rpc;
            public string Key;
            public byte[] Data;
            public int Next;     // The parts already on their way
            /// <summary>
            /// At least 1: a text shorter than one part is still sent as one part.
            /// </summary>
            public int Parts;
        }
        /// <summary>
        /// Connections that asked directly; cleared by Unregister.
        /// </summary>
        private readonly HashSet<ZRpc> _directPeers = new HashSet<ZRpc>();

        private void OnTextAsk(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                if (!IsServer) return;
                // At most 1000 keys are read, and keys the server doesn't have are dropped.
                var n = pkg.ReadInt();
                var want = new HashSet<string>();
                for (var i = 0; i < n && i < 1000; i++)
                {
                    var key = pkg.ReadString();
                    if (_texts.Any(x => x.Key == key)) want.Add(key);
                }
                // Earlier asks from the same connection are kept, so a repeated ask only adds
                // keys.
                if (_textPeers.TryGetValue(rpc, out var had)) want.UnionWith(had);
                // Entries for connections that have closed are dropped here, so the table doesn't
                // keep growing.
                foreach (var gone in _textPeers.Keys.Where(r => !r.IsConnected()).ToList())
                    _textPeers.Remove(gone);
                _textPeers[rpc] = want;
                // Each wanted text is sent right away, including texts this peer already got
                // before.
                foreach (var text in _texts)
                    if (want.Contains(text.Key)) SendText(rpc, text);
            }
            catch (Exception x) { _log?.LogWarning("Could not answer a player's ask for server data: " + x.Message); }
        }

        // Changes on the server are sent at most every half second; an unchanged text costs nothing.
        private void SendTexts()
        {
            // Runs on Update once the gap has passed; the next round waits another half second.
            _textPending = false;
            _nextTextSend = Time.unscaledTime + ChangeSendGap;
            if (!IsServer) return;
            foreach (var text in _texts)
            {
                if (!text.Pending) continue;
                text.Pending = false;
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    // Only peers whose recorded ask includes this key get the text.
                    if (peer?.m_rpc == null || !_textPeers.TryGetValue(peer.m_rpc, out var want) || !want.Contains(text.Key)) continue;
                    SendText(peer.m_rpc, text);
                }
            }
        }

        private void SendText(ZRpc rpc, SyncedText t)
        {
            // A text that is too big gives null and isn't sent.
            var data = Packed(t);
            if (data == null) return;
            // An unfinished send of the same key to the same peer is replaced, so the newer bytes
            // start again from part 0.
            _outbox.RemoveAll(s => ReferenceEquals(s.Rpc, rpc) && s.Key == t.Key);
            // The part count rounds up; for example, 150,000 bytes gives (150000 + 65535) / 65536
            // = 3 parts.
            _outbox.Add(new Sending { Rpc = rpc, Key = t.Key, Data = data, Parts = Math.Max(1, (data.Length + PartSize - 1) / PartSize) });
            Pump();
        }

        // Feeds each peer's socket only while its send queue is short, and drops disconnected peers.
        private void Pump()
        {
            // The loop runs backwards so RemoveAt doesn't shift entries that haven't been visited
            // yet.
            for (var i = _outbox.Count - 1; i >= 0; i--)
            {
                var s = _outbox[i];
                try
                {
                    // Parts go out only while the socket's queue is below 10 KB; one part of up to
                    // 64 KB can push it over, which stops the loop until a later Update.
                    while (s.Next < s.Parts && s.Rpc.IsConnected() && s.Rpc.GetSocket().GetSendQueueSize() < PaceBelow)
                    {
                        var off = s.Next * PartSize;
                        var len = Math.Min(PartSize, s.Data.Length - off);
                        var chunk = new byte[len];
                        Buffer.BlockCopy(s.Data, off, chunk, 0, len);
                        var pkg = new ZPackage();
                        // Each part carries the key, its index, the part count and the bytes,
                        // which OnText checks in that order.
                        pkg.Write(s.Key);
                        pkg.Write(s.Next);
                        pkg.Write(s.Parts);
                        pkg.Write(chunk);
                        s.Rpc.Invoke(_dText, pkg);
                        s.Next++;
                    }
                    // The send is dropped once all parts are out or the connection is closed; an
                    // exception drops it too.
                    if (s.Next >= s.Parts || !s.Rpc.IsConnected()) _outbox.RemoveAt(i);
                }
                catch (Exception x)
                {
                    _outbox.RemoveAt(i);
                    _log?.LogWarning("Could not send " + s.Key + " to a player: " + x.Message);
                }
            }
        }

        private byte[] Packed(SyncedText t)
        {
            // The bytes are built once and reused until TextChanged clears them. TooBig is cached
            // as well, so the error is logged once per build.
            if (t.Packed == null)
            {
                var text = OwnText(t);
                var inner = new ZPackage();
                inner.Write(text);
                var outer = new ZPackage();
                // The length is counted in characters, not bytes: for example, 3000 characters are
                // gzipped and 1000 characters are sent plain.
                var gzip = text.Length > CompressFrom;
                // A leading bool tells the receiver whether the inner package is compressed.
                outer.Write(gzip);
                if (gzip) { outer.WriteCompressed(inner); }
                else outer.Write(inner);
                t.Packed = outer.GetArray();
                t.TooBig = t.Packed.Length > MaxBytes;
                var note = (t.Packed.Length / 1024) + " KB" + (gzip ? " gzipped (" + (text.Length / 1024) + " KB of text)" : "");
                if (t.TooBig)
                    _log?.LogError(t.Key + " is too big to send to players (" + note + ", at most " + (MaxBytes / 1048576) + " MB): they keep their own.");
                else if (t.Packed.Length > WarnBytes)
                    _log?.LogWarning(t.Key + " is big to send to every player who joins (" + note + "): it takes about " + (t.Packed.Length / 153600f).ToString("0") + " s of their connection, and their world loads slower meanwhile.");
            }
            // Too-big texts give null, so players keep their own text.
            return t.TooBig ? null : t.Packed;
        }

        // The ask goes to the server, like the settings ask above.
        private void AskTexts(ZRpc server)
        {
            // Asks for all registered texts each time; nothing is sent when there are none.
            if (_texts.Count == 0 || server == null) return;
            var pkg = new ZPackage();
            pkg.Write(_texts.Count);
            foreach (var t in _texts) pkg.Write(t.Key);
            server.Invoke(_dTextAsk, pkg);
        }

        private void OnText(ZRpc rpc, ZPackage pkg)
        {
            // Only from the server, like the settings: a player can't give you their values.
            if (!IsServerConnection(rpc)) return;
            SyncedText t = null;
            try
            {
                var key = pkg.ReadString();
                var part = pkg.ReadInt();
                var parts = pkg.ReadInt();
                var data = pkg.ReadByteArray();
                t = _texts.FirstOrDefault(x => x.Key == key);
                if (t == null) return;
                // The count may be at most 8 MB / 64 KB + 1 = 129 parts, and the index has to fall
                // inside it.
                if (parts < 1 || parts > (MaxBytes / PartSize + 1) || part < 0 || part >= parts)
                    throw new InvalidDataException("part " + part + " of " + parts);
                // Part 0 starts a new buffer, dropping any half-received copy.
                if (part == 0) { t.Incoming = new MemoryStream(); t.NextPart = 0; }
                // A missing buffer or an out-of-order part throws; the catch drops the buffer, so
                // the text waits for a new send that starts at part 0.
                if (t.Incoming == null || part != t.NextPart)
                    throw new InvalidDataException("part " + part + " came out of order");
                t.Incoming.Write(data, 0, data.Length);
                t.NextPart = part + 1;
                // Until the last part arrives, the data is only collected.
                if (part < parts - 1) return;
                var outer = new ZPackage(t.Incoming.ToArray());
                t.Incoming = null;
                // The leading bool from Packed decides whether the inner package is unpacked with
                // gzip.
                var inner = outer.ReadBool() ? outer.ReadCompressedPackage() : outer.ReadPackage();
                var text = inner.ReadString();
                t.FromServer = true;
                Give(t, text);
                _log?.LogInfo("The server's " + key + " applies while you play here (" + (text.Length / 1024) + " KB)");
            }
            catch (Exception x)
            {
                if (t != null) t.Incoming = null;
                _log?.LogWarning("Could not read the server's data" + (t != null ? " for " + t.Key : "") + ": " + x.Message);
            }
        }

        private string OwnText(SyncedText t)
        {
            // A null text counts as "". If own throws, the text last given is used instead, or ""
            // if none was given.
            try { return t.Own() ?? ""; }
            catch (Exception x) { _log?.LogWarning("Could not read " + t.Key + ": " + x.Message); return t.Given ?? ""; }
        }

        private void Give(SyncedText t, string text)
        {
            // The same text isn't given twice. Given starts as null, so the first text is always
            // given, even when it is "".
            if (t.Given != null && t.Given == text) return;
            t.Given = text;
            // Exceptions from use are logged, and Given keeps the new text anyway.
            try { t.Use(text); } catch (Exception x) { _log?.LogWarning("Could not use " + t.Key + ": " + x); }
        }

        // Back to the player's own texts when the server's stop applying.
        private void RestoreTexts(bool give)
        {
            // Half-received parts are dropped for every text. Only texts that came from the server
            // go back to the mod's own.
            foreach (var t in _texts)
            {
                t.Incoming = null;
                if (!t.FromServer) continue;
                t.FromServer = false;
                if (give) { Give(t, OwnText(t)); _log?.LogInfo("Your own " + t.Key + " applies again"); }
            }
        }

        private void SetServer(ServerMod state, string version, int protocol)
        {
            // _askedAt is cleared for every state other than Checking, which ends the timeout.
            if (state != ServerMod.Checking) _askedAt = -1;
            // Guard and the event run only when the state or the version changed; the protocol
            // number is stored either way.
            var changed = state != Server || version != ServerVersion;
            Server = state;
            ServerVersion = version;
            _serverProtocol = protocol;
            if (!changed) return;
            Guard();
            try { ServerChanged?.Invoke(); }
            catch (Exception x) { _log?.LogWarning("ServerChanged: " + x); }
        }

        // A guarded piece or recipe is usable only when not connected, or when the server has
        // this mod too.
        private void Guard()
        {
            // Usable only when not connected, or when the server has the mod; Checking and Missing
            // turn the pieces and recipes off.
            var buildable = Server == ServerMod.NotConnected || Server == ServerMod.Installed;
            var touched = false;
            foreach (var piece in _guardedPieces)
            {
                var p = piece != null ? piece.GetComponent<Piece>() : null;
                // Only items whose state differs are changed, and only then is the piece list
                // rebuilt.
                if (p == null || p.m_enabled == buildable) continue;
                p.m_enabled = buildable;
                touched = true;
            }
            foreach (var recipe in _guardedRecipes)
            {
                if (recipe == null || recipe.m_enabled == buildable) continue;
                recipe.m_enabled = buildable;
                touched = true;
            }
            // The player's list of available pieces is rebuilt too.
            if (touched && Player.m_localPlayer != null)
                try { UpdateAvailablePieces?.Invoke(Player.m_localPlayer, null); } catch (Exception) { }
        }

        // Edits to the config file are reloaded a second after the file changes.
        private FileSystemWatcher _watcher;
        /// <summary>
        /// volatile because the watcher sets it on another thread and Update reads it.
        /// </summary>
        private volatile bool _fileTouched;
        /// <summary>
        /// The file text from the last reload or save; a reload with the same text is skipped.
        /// </summary>
        private string _fileText;

        private void WatchFile()
        {
            try
            {
                var path = _config.ConfigFilePath;
                // Only this file name in its folder is watched. If the watcher can't be made, the
                // warning below says edits need a restart.
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path))
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                FileSystemEventHandler touched = (s, e) => { _fileTouched = true; };
                _watcher.Changed += touched;
                _watcher.Created += touched;
                // A rename onto the file counts as a change too.
                _watcher.Renamed += (s, e) => { _fileTouched = true; };
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception x) { _log?.LogWarning("Edits to the config file apply after a restart (can't watch it: " + x.Message + ")"); }
        }

        private void ReloadFile()
        {
            var text = ReadFile(_config.ConfigFilePath);
            // A null read of a file that still exists is retried a second later; if the file is
            // gone, the reload is dropped.
            if (text == null) { if (File.Exists(_config.ConfigFilePath)) _reloadAt = Time.unscaledTime + FileWait; return; }
            if (text == _fileText) return;
            _fileText = text;

            var save = _config.SaveOnConfigSet;
            // SettingChanged raised during the reload goes through OnChanged with _reloading set;
            // the file isn't saved meanwhile.
            _reloading = true;
            try
            {
                _config.SaveOnConfigSet = false;
                _config.Reload();
            }
            catch (Exception x) { _log?.LogWarning("Could not read the edited config file (check the line you changed): " + x.Message); }
            finally { _config.SaveOnConfigSet = save; _reloading = false; }
        }

        private float _reloadAt = -1;

        // The config file keeps the player's own values: they are put in before a save and the
        // server's put back after it.
        private void PatchSave()
        {
            try
            {
                _saveHarmony = new Harmony(_send + ".save");
                _saveHarmony.Patch(AccessTools.Method(typeof(ConfigFile), "Save"),
                    prefix: new HarmonyMethod(typeof(ServerSettings), nameof(BeforeSave)),
                    finalizer: new HarmonyMethod(typeof(ServerSettings), nameof(AfterSave)));
            }
            catch (Exception x) { _log?.LogWarning("Could not keep the server's values out of your config file: " + x.Message); }
        }

        private static void UnpatchSave()
        {
            // Errors while unpatching are ignored.
            try { _saveHarmony?.UnpatchSelf(); } catch (Exception) { }
            _saveHarmony = null;
        }

        /// <summary>
        /// For every live instance on this ConfigFile, the player's own values are put in quietly
        /// before the file is written.
        /// </summary>
        private static void BeforeSave(ConfigFile __instance)
        {
            foreach (var s in Live)
            {
                if (!ReferenceEquals(s._config, __instance)) continue;
                foreach (var kv in s._own) SetQuietly(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Puts the server's values back and stores the text just saved, so the watcher's event
        /// from this save finds no change; the Save exception is returned unchanged.
        /// </summary>
        private static Exception AfterSave(ConfigFile __instance, Exception __exception)
        {
            foreach (var s in Live)
            {
                if (!ReferenceEquals(s._config, __instance)) continue;
                foreach (var kv in s._server) SetQuietly(kv.Key, kv.Value);
                s._fileText = ReadFile(__instance.ConfigFilePath);
            }
            return __exception;
        }

        /// <summary>
        /// Gives null for a missing or unreadable file, which ReloadFile treats as a reason to
        /// retry.
        /// </summary>
        private static string ReadFile(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch (Exception) { return null; }
        }

        // Sets an entry's value without raising SettingChanged.
        private static void SetQuietly(ConfigEntryBase e, object value)
        {
            // Writes the entry's _typedValue field directly, so BoxedValue's setter and its event
            // don't run; nothing changes if the field isn't found.
            AccessTools.Field(e.GetType(), "_typedValue")?.SetValue(e, value);
        }

        private static BepInPlugin PluginOf(string guid)
        {
            // When some types fail to load, the ones that did load are still searched.
            Type[] types;
            try { types = typeof(ServerSettings).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException x) { types = x.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types)
                foreach (BepInPlugin plugin in type.GetCustomAttributes(typeof(BepInPlugin), false))
                    if (plugin.GUID == guid || guid.StartsWith(plugin.GUID + ".")) return plugin;
            return null;
        }

        private void Unsubscribe(ConfigEntryBase e)
        {
            var ev = e.GetType().GetEvent("SettingChanged");
            // A new delegate for the same method and target equals the one Add subscribed, so
            // removing it works.
            ev?.RemoveEventHandler(e, new EventHandler(OnChanged));
        }

        /// <summary>
        /// NotConnected: no routed rpc, or this is the server; Checking: waiting for the hello;
        /// Installed: hello received; Missing: the wait ran out.
        /// </summary>
        public enum ServerMod { NotConnected, Checking, Installed, Missing }
    }
}
